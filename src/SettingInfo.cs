/*
 * Holds the metadata for one setting: its tab, label, explanation, config entry, kind, and numeric
 * range and step.
 */
using BepInEx.Configuration;

namespace UngodlyDNO
{
    public sealed class SettingInfo
    {
        public string Tab;
        public string Label;
        public string Explain;
        public ConfigEntryBase Entry;
        public SettingKind Kind;
        public float Min;
        public float Max;
        public float Step;
    }
}
