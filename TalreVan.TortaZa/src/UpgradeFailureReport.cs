/*
 * Persists one upgrade failure report per start menu group as a JSON file under the user's local
 * application data folder. Load, Save and Delete all resolve the same path through GetReportPath,
 * and the DataContract attributes decide what is serialized.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace TalreVan.TortaZa
{
    [DataContract]
    public sealed class UpgradeFailureReport
    {
        private const string ReportDirectoryName = "UpgradeFailure";
        private const string ReportFileName = "upgrade-failure.json";

        /// <summary>
        /// Order sets the sequence in which members are written; JSON names follow the property
        /// names.
        /// </summary>
        [DataMember(Order = 1)]
        public DateTime CreatedUtc { get; set; }

        [DataMember(Order = 2)]
        public DateTime? UploadedUtc { get; set; }

        [DataMember(Order = 3)]
        public string Errors { get; set; }

        [DataMember(Order = 4)]
        public string Warnings { get; set; }

        [DataMember(Order = 5)]
        public string UpgradeTargetVersion { get; set; }

        [DataMember(Order = 6)]
        public bool IsUploaded { get; set; }

        public static UpgradeFailureReport Load(string startMenuGroup)
        {
            var path = GetReportPath(startMenuGroup);
            if (!File.Exists(path))
            {
                // A missing file and an unreadable or malformed one both yield null, so callers
                // cannot tell them apart.
                return null;
            }

            try
            {
                using var stream = File.OpenRead(path);
                var serializer = new DataContractJsonSerializer(typeof(UpgradeFailureReport));
                return serializer.ReadObject(stream) as UpgradeFailureReport;
            }
            catch
            {
                return null;
            }
        }

        public void Save(string startMenuGroup)
        {
            try
            {
                var path = GetReportPath(startMenuGroup);
                var directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // File.Create truncates any earlier report, so only the latest is kept; any
                // failure, including creating the folder, is swallowed.
                using var stream = File.Create(path);
                var serializer = new DataContractJsonSerializer(typeof(UpgradeFailureReport));
                serializer.WriteObject(stream, this);
            }
            catch (Exception)
            {
                // Best effort diagnostics only.
            }
        }

        public static void Delete(string startMenuGroup)
        {
            var path = GetReportPath(startMenuGroup);
            if (File.Exists(path))
            {
                // Unlike Save, a failure here, such as a locked file, propagates to the caller.
                File.Delete(path);
            }
        }

        private static string GetReportPath(string startMenuGroup)
        {
            if (string.IsNullOrWhiteSpace(startMenuGroup))
            {
                // A blank group falls back to a fixed default folder name, so all three operations
                // still agree on one path.
                startMenuGroup = "TorlaTo";
            }

            // The path is local application data, a fixed folder, the group, UpgradeFailure, then
            // upgrade-failure.json.
            return Path.Combine(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LanleTix Global",
                    startMenuGroup,
                    ReportDirectoryName),
                ReportFileName);
        }
    }
}
