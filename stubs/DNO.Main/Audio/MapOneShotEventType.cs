// Stand-in for the game's audio event ids: one-shot map sounds queued by kamikaze deaths.
namespace Audio;

public enum MapOneShotEventType { None, MapSoundEnemyKamikazeGhostBird, MapSoundEnemyKamikazePsy, MapSoundEnemyKamikazeRipperGuy, MapSoundEnemyKamikazeSprinter, MapSoundKamikazeRipper }
