/*
 * Fills the settings tabs from UserSettings and wires each control to write its new value back.
 * LoadSettings sets up every tab. Each Init method removes old listeners before adding new ones,
 * so repeated loads do not stack handlers. The tab handlers only show or hide their tab objects.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class SettingsWindow : MonoBehaviour
{
    [Header("COMMON")]
    [SerializeField] private GameObject _commonTab = null;
    [SerializeField] private TMP_Dropdown _languageDropdown = null;
    [Header("AUDIO")]
    [SerializeField] private GameObject _audioTab = null;
    [SerializeField] private TMP_Dropdown _audioInputDropdown = null;
    [SerializeField] private TMP_Dropdown _audioOutputDropdown = null;
    [SerializeField] private Slider _enviromentSoundVolumeSlider = null;
    [Header("GRAPHIC")]
    [SerializeField] private GameObject _graphicTab = null;
    [SerializeField] private TMP_Dropdown _graphicQualityDropdown = null;
    [Header("CONTROLS")]
    [SerializeField] private GameObject _controlsTab = null;
    [SerializeField] private Slider _mouseVerticalSensivitySlider = null;
    [SerializeField] private Slider _mouseHorizontalSensivitySlider = null;

    public void LoadSettings()
    {
        InitCommonSettingsWindow();
        InitAudioSettingsWindow();
        InitGraphicSettingsWindow();
        InitControlsSettingsWindow();
    }

    public void OnCommonTabValueChanged(bool opened)
    {
        _commonTab.SetActive(opened);
    }

    public void OnAudioTabValueChanged(bool opened)
    {
        _audioTab.SetActive(opened);
    }

    public void OnGraphicTabValueChanged(bool opened)
    {
        _graphicTab.SetActive(opened);
    }

    public void OnControlsTabValueChanged(bool opened)
    {
        _controlsTab.SetActive(opened);
    }

    private void InitCommonSettingsWindow()
    {
        // Listeners are removed before the value is set, so restoring the saved language does not
        // write it back. If no option text matches UserSettings.Language, Find gives null and
        // IndexOf gives -1.
        _languageDropdown.onValueChanged.RemoveAllListeners();

        TMP_Dropdown.OptionData selectedLanguage = _languageDropdown.options.Find(o => o.text == UserSettings.Language);
        int index = _languageDropdown.options.IndexOf(selectedLanguage);

        _languageDropdown.value = index;

        _languageDropdown.onValueChanged.AddListener((languageNum) =>
        {
            UserSettings.Language = _languageDropdown.options[languageNum].text;
        });
    }

    private void InitAudioSettingsWindow()
    {
        // Here the value is set before old listeners are removed, so a listener left from an
        // earlier load still receives this change.
        _enviromentSoundVolumeSlider.value = UserSettings.EnviromentVolume;

        _enviromentSoundVolumeSlider.onValueChanged.RemoveAllListeners();
        _enviromentSoundVolumeSlider.onValueChanged.AddListener((v) =>
        {
            UserSettings.EnviromentVolume = v;
        });
    }

    private void InitGraphicSettingsWindow()
    {
        _graphicQualityDropdown.ClearOptions();
        // Options are rebuilt from QualitySettings.names on every load, so dropdown index n maps
        // to quality level n. For names Low, Medium and High, a saved High gives index 2.
        _graphicQualityDropdown.AddOptions(QualitySettings.names.ToList());
        _graphicQualityDropdown.onValueChanged.RemoveAllListeners();

        _graphicQualityDropdown.value = QualitySettings.names.ToList().IndexOf(UserSettings.GraphicQuality);

        _graphicQualityDropdown.onValueChanged.AddListener((qualityIndex) =>
        {
            UserSettings.GraphicQuality = QualitySettings.names[qualityIndex];
        });
    }

    private void InitControlsSettingsWindow()
    {
        // Listeners are removed before the saved value is applied, so loading does not write the
        // value back to UserSettings.
        _mouseHorizontalSensivitySlider.onValueChanged.RemoveAllListeners();
        _mouseHorizontalSensivitySlider.value = UserSettings.MouseHorizontalSensivity;
        _mouseHorizontalSensivitySlider.onValueChanged.AddListener((h) =>
        {
            UserSettings.MouseHorizontalSensivity = h;
        });

        _mouseVerticalSensivitySlider.onValueChanged.RemoveAllListeners();
        _mouseVerticalSensivitySlider.value = UserSettings.MouseVerticalSensivity;
        _mouseVerticalSensivitySlider.onValueChanged.AddListener((v) =>
        {
            UserSettings.MouseVerticalSensivity = v;
        });
    }
}
