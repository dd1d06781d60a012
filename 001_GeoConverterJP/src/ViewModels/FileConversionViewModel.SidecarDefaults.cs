/*
 * Tests whether a format choice matches the session's current output format, and keeps per-format
 * side-file defaults in the app settings dictionary, keyed by the format's raw value. Load and
 * Save copy values between that dictionary's AppSettings.SidecarDefaults entries and
 * OutputSidecarDefaults records.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;

namespace GeoConverterJP.ViewModels;

public partial class FileConversionViewModel : ObservableObject {
    /// <summary>
    /// Compares the choice's Value with the session's current output format.
    /// </summary>
    private bool IsCurrentOutputFormat(Choice<GeoFileFormat> choice) {
        return choice.Value == _session.OutputFormat;
    }

    private sealed class SettingsSidecarDefaults : IOutputSidecarDefaultsStore {
        private AppSettings _settings;

        public SettingsSidecarDefaults(AppSettings settings) {
            _settings = settings;
        }

        public OutputSidecarDefaults? Load(GeoFileFormat format) {
            // Returns null when nothing has been saved for this format's key.
            if (!_settings.OutputSidecarDefaults.TryGetValue(GeoFileFormatInfo.RawValue(format), out var saved)) {
                return null;
            }
            return new OutputSidecarDefaults(saved.SurveyDate, saved.HeightRev, saved.Note, saved.WritesSidecar);
        }

        public void Save(GeoFileFormat format, OutputSidecarDefaults defaults) {
            // Replaces any earlier entry for the same key with a new record.
            _settings.OutputSidecarDefaults[GeoFileFormatInfo.RawValue(format)] = new AppSettings.SidecarDefaults {
                SurveyDate = defaults.SurveyDate,
                HeightRev = defaults.HeightRev,
                Note = defaults.Note,
                WritesSidecar = defaults.WritesSidecar,
            };
        }
    }
}
