namespace UngodlyDNO
{
    /// <summary>
    /// Picks the row widget the menu draws for a setting and how its range is described.
    /// </summary>
    public enum SettingKind
    {
        Toggle,
        Slider,
        IntSlider,
        Key
    }
}
