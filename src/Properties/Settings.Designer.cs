namespace TorroRel.Properties;

/// <summary>The user's saved settings; Save() persists them to the user.config file.</summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [global::System.Configuration.UserScopedSetting]
    [global::System.Configuration.DefaultSettingValue("False")]
    public bool HasSeenFirstRun
    {
        get => (bool)this["HasSeenFirstRun"];
        set => this["HasSeenFirstRun"] = value;
    }

    [global::System.Configuration.UserScopedSetting]
    [global::System.Configuration.DefaultSettingValue("False")]
    public bool AcceptedPrivacy
    {
        get => (bool)this["AcceptedPrivacy"];
        set => this["AcceptedPrivacy"] = value;
    }

    [global::System.Configuration.UserScopedSetting]
    [global::System.Configuration.DefaultSettingValue("False")]
    public bool HasSeenNotificationPrompt
    {
        get => (bool)this["HasSeenNotificationPrompt"];
        set => this["HasSeenNotificationPrompt"] = value;
    }

    [global::System.Configuration.UserScopedSetting]
    [global::System.Configuration.DefaultSettingValue("True")]
    public bool ShowNotifications
    {
        get => (bool)this["ShowNotifications"];
        set => this["ShowNotifications"] = value;
    }

    [global::System.Configuration.UserScopedSetting]
    [global::System.Configuration.DefaultSettingValue("0")]
    public int LastServerID
    {
        get => (int)this["LastServerID"];
        set => this["LastServerID"] = value;
    }

    [global::System.Configuration.UserScopedSetting]
    [global::System.Configuration.DefaultSettingValue("True")]
    public bool MarketingEmails
    {
        get => (bool)this["MarketingEmails"];
        set => this["MarketingEmails"] = value;
    }

    [global::System.Configuration.UserScopedSetting]
    [global::System.Configuration.DefaultSettingValue("True")]
    public bool AppAnalytics
    {
        get => (bool)this["AppAnalytics"];
        set => this["AppAnalytics"] = value;
    }

    [global::System.Configuration.UserScopedSetting]
    [global::System.Configuration.DefaultSettingValue("https://portal.vpnservice.example/")]
    public string PortalRoot
    {
        get => (string)this["PortalRoot"];
        set => this["PortalRoot"] = value;
    }

    [global::System.Configuration.UserScopedSetting]
    [global::System.Configuration.DefaultSettingValue("127.0.0.1:7505")]
    public string VpnServiceEndpoint
    {
        get => (string)this["VpnServiceEndpoint"];
        set => this["VpnServiceEndpoint"] = value;
    }
}
