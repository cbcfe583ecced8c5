using System.Configuration;

namespace TorroRel.Properties;

internal sealed partial class Settings
{
    /// <summary>
    /// Mono writes each setting that was not assigned in this process as an empty value, which
    /// then reads back blank; assigning every setting its current value first makes Save write
    /// them all as they are.
    /// </summary>
    public override void Save()
    {
        foreach (SettingsProperty property in Properties)
        {
            this[property.Name] = this[property.Name];
        }

        base.Save();
    }
}
