using UnityEngine;

namespace UngodlyDNO
{
    /// <summary>
    /// The drivers of the front end. The order must match UngodlyFrontEnd.SourceNames, which is
    /// indexed by (int)source.
    /// </summary>
    public enum FrontEndSource
    {
        Plugin = 0,
        UiHost = 1,
        PlayerLoop = 2
    }

    /// <summary>
    /// Type tag of the PlayerLoop subsystem that UngodlyFrontEnd appends; finding it in the loop
    /// tells that the hook is still installed.
    /// </summary>
    public struct UngodlyLoopMarker
    {
    }

    public static partial class UngodlyFrontEnd
    {
        private static int _guiFrame = -1;
        private static FrontEndSource _guiDrawer;

        // Called on every IMGUI event by the plugin object and the UI host (the PlayerLoop hook
        // has no OnGUI). Only one of them draws and reads keys in a frame, because two drawers
        // would register the same GUI.Window id twice and could toggle on one event twice.
        public static void OnGui(FrontEndSource source)
        {
            int frame = Time.frameCount;
            int i = (int)source;
            _guiSeen = true;
            if (i < LastGuiFrame.Length)
            {
                LastGuiFrame[i] = frame;
            }

            // Decided at the first event of a frame and kept for the rest of it, so Layout and
            // the events after it come from the same source. The host draws while it is alive and
            // getting OnGUI; otherwise the plugin object takes over.
            if (frame != _guiFrame)
            {
                _guiFrame = frame;
                bool hostDrawing = HostAlive && frame - LastGuiFrame[(int)FrontEndSource.UiHost] <= 1;
                _guiDrawer = hostDrawing ? FrontEndSource.UiHost : source;
            }
            if (source != _guiDrawer)
            {
                return;
            }

            // Draw first: a rebind capture inside the window uses up the key event before the menu
            // key check sees it, and a window opened by a KeyDown is not laid out in that event.
            UngodlyGui.Draw();
            HandleKeyEvent(frame);
        }
    }
}
