/*
 * Keeps the user's settings in one object saved as JSON in the persistent data folder; every
 * property setter rewrites the whole file. ApplyLoadedSettings records whether the file existed
 * before LoadSettings reads it or writes the defaults, then sets the quality level by name.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

public static class UserSettings
{
    private class SettingsData
    {
        public string Language = "English";
        public float EnviromentVolume = 1f;
        public string GraphicQuality = "High";
        public float MouseHorizontalSensivity = 1f;
        public float MouseVerticalSensivity = 1f;
    }

    /// <summary>
    /// Holds the defaults until a load, so properties read earlier return them.
    /// </summary>
    private static SettingsData _data = new SettingsData();

    private static string SettingsPath => Path.Combine(Application.persistentDataPath, "UserSettings.json");

    public static bool IsFirstLaunch { get; private set; }

    public static string Language
    {
        get => _data.Language;
        set { _data.Language = value; Save(); }
    }

    public static float EnviromentVolume
    {
        get => _data.EnviromentVolume;
        set { _data.EnviromentVolume = value; Save(); }
    }

    public static string GraphicQuality
    {
        get => _data.GraphicQuality;
        set { _data.GraphicQuality = value; Save(); }
    }

    public static float MouseHorizontalSensivity
    {
        get => _data.MouseHorizontalSensivity;
        set { _data.MouseHorizontalSensivity = value; Save(); }
    }

    public static float MouseVerticalSensivity
    {
        get => _data.MouseVerticalSensivity;
        set { _data.MouseVerticalSensivity = value; Save(); }
    }

    public static void ApplyLoadedSettings()
    {
        IsFirstLaunch = !File.Exists(SettingsPath);
        LoadSettings(true);
    }

    public static void LoadSettings(bool apply)
    {
        if (File.Exists(SettingsPath))
        {
            // Json.NET fills a new SettingsData, so fields missing from the file keep their
            // defaults.
            _data = JsonConvert.DeserializeObject<SettingsData>(File.ReadAllText(SettingsPath));
        }
        else
        {
            _data = new SettingsData();
            Save();
        }

        if (apply)
        {
            // E.g. "High" gives 3 with the default six names; a name not listed gives -1, which is
            // passed on as is.
            QualitySettings.SetQualityLevel(Array.IndexOf(QualitySettings.names, _data.GraphicQuality));
        }
    }

    private static void Save()
    {
        File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(_data));
    }
}
