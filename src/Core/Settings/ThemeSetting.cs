namespace Orchestratus.Core.Settings;

/// <summary>ThemeStore пишет имена в нижнем регистре: light, dark, system.</summary>
public enum ThemeSetting { Light, Dark, System }
