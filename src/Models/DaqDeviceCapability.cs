/*
 * Describes which gains and sample rates each device hardware version supports, and maps a
 * reported version and sub-version pair to the matching description. Each capability binds one
 * version byte to an inclusive sub-version range, so one version can have several entries that
 * split its sub-versions into groups with different gain or rate lists. The catalog is a fixed
 * read-only table built once by a static initializer. Resolve scans it in order and returns the
 * first entry whose Matches accepts the pair, or null when no entry does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Daq.Library.Models
{
    public sealed class DaqDeviceCapability
    {
        public DaqDeviceCapability(
            string name,
            byte version,
            IReadOnlyList<int> supportedGains,
            IReadOnlyList<int> supportedSampleRatesSps,
            byte minSubVersion = 0,
            byte maxSubVersion = 0xFF)
        {
            // Validation runs before any property is set. A minSubVersion equal to maxSubVersion
            // is allowed and matches a single sub-version.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Device name is required.", nameof(name));
            if (supportedGains == null) throw new ArgumentNullException(nameof(supportedGains));
            if (supportedSampleRatesSps == null) throw new ArgumentNullException(nameof(supportedSampleRatesSps));
            if (minSubVersion > maxSubVersion)
                throw new ArgumentOutOfRangeException(nameof(minSubVersion), "minSubVersion must be <= maxSubVersion.");

            Name = name;
            Version = version;
            MinSubVersion = minSubVersion;
            MaxSubVersion = maxSubVersion;
            // Copies are taken so that later changes to the caller's arrays or lists cannot alter
            // a catalog entry.
            SupportedGains = CopyReadOnly(supportedGains);
            SupportedSampleRatesSps = CopyReadOnly(supportedSampleRatesSps);
        }

        public string Name { get; }
        public byte Version { get; }
        public byte MinSubVersion { get; }
        public byte MaxSubVersion { get; }
        public IReadOnlyList<int> SupportedGains { get; }
        public IReadOnlyList<int> SupportedSampleRatesSps { get; }

        /// <summary>
        /// Both ends of the sub-version range are inclusive. With the defaults 0 and 0xFF every
        /// sub-version of the version matches, since subVersion is a byte.
        /// </summary>
        public bool Matches(byte version, byte subVersion) =>
            Version == version && subVersion >= MinSubVersion && subVersion <= MaxSubVersion;

        private static IReadOnlyList<int> CopyReadOnly(IReadOnlyList<int> values)
        {
            // The copy keeps order and duplicates. Values are neither sorted nor checked, and an
            // empty list stays empty.
            var list = new List<int>(values.Count);
            for (var i = 0; i < values.Count; i++) list.Add(values[i]);
            return list.AsReadOnly();
        }
    }

    public static class DaqDeviceCapabilityCatalog
    {
        /// <summary>
        /// Entries with the same version need non-overlapping sub-version ranges, because Resolve
        /// stops at the first match and a later overlapping entry would never be chosen. Ranges
        /// that end at 99 leave sub-versions 100 to 255 unmatched for those versions, and such
        /// pairs resolve to null.
        /// </summary>
        private static readonly IReadOnlyList<DaqDeviceCapability> _entries = new List<DaqDeviceCapability>
        {
            new DaqDeviceCapability("DAQLink III", 5, new[] { 1, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 48000 }, 0, 255),
            new DaqDeviceCapability("DAQLink III", 6, new[] { 1, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 48000 }, 0, 255),
            new DaqDeviceCapability("Sigma 2", 7, new[] { 1, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000 }, 0, 255),
            new DaqDeviceCapability("Sigma 3", 9, new[] { 1, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000 }, 0, 255),
            new DaqDeviceCapability("BD3-3", 10, new[] { 1, 4, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000 }, 0, 255),
            new DaqDeviceCapability("BD3-11", 11, new[] { 1, 4, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000 }, 0, 255),
            new DaqDeviceCapability("Sigma 3", 16, new[] { 1, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000 }, 0, 255),
            new DaqDeviceCapability("Sigma 4", 17, new[] { 1, 4, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000 }, 0, 255),

            new DaqDeviceCapability("Unode", 20, new[] { 1, 4 },
                new[] { 500, 1000, 2000, 4000 }, 0, 13),
            new DaqDeviceCapability("Unode", 20, new[] { 1, 4 },
                new[] { 250, 500, 1000, 2000, 4000 }, 14, 99),

            new DaqDeviceCapability("DAQ4-24", 21, new[] { 1, 4, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 0, 255),
            new DaqDeviceCapability("DAQ4-4", 22, new[] { 1, 4, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 0, 31),
            new DaqDeviceCapability("DAQ4-4", 22, new[] { 1, 4, 16, 64, 256 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 32, 99),
            new DaqDeviceCapability("DAQ4-24", 23, new[] { 1, 4, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 0, 15),
            new DaqDeviceCapability("DAQ4-24", 23, new[] { 1, 4, 16, 256 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 16, 41),
            new DaqDeviceCapability("DAQ4-24", 23, new[] { 1, 4, 16, 64, 256 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 42, 99),
            new DaqDeviceCapability("DX-6", 24, new[] { 1, 4, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 0, 50),
            new DaqDeviceCapability("DX-6", 24, new[] { 1, 4, 16, 64, 256 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 51, 99),
            new DaqDeviceCapability("DAQ4-12", 25, new[] { 1, 4, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 0, 255),
            new DaqDeviceCapability("DAQ4-12", 26, new[] { 1, 4, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 0, 13),
            new DaqDeviceCapability("DAQ4-12", 26, new[] { 1, 4, 16, 256 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 14, 41),
            new DaqDeviceCapability("DAQ4-12", 26, new[] { 1, 4, 16, 64, 256 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 42, 99),
            new DaqDeviceCapability("BirdDog 4", 27, new[] { 1, 4, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 0, 255),
            new DaqDeviceCapability("DAQ5-24", 35, new[] { 1, 4, 16, 256 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 0, 7),
            new DaqDeviceCapability("DAQ5-24", 35, new[] { 1, 4, 16, 64, 256 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 8, 99),
            new DaqDeviceCapability("DAQ5-12", 36, new[] { 1, 4, 16, 256 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 0, 7),
            new DaqDeviceCapability("DAQ5-12", 36, new[] { 1, 4, 16, 64, 256 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 8, 99),
            new DaqDeviceCapability("BirdDog 4-2", 37, new[] { 1, 4, 16 },
                new[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000 }, 0, 255)
        }.AsReadOnly();

        /// <summary>
        /// Exposes the same read-only list for enumeration, so callers cannot add or remove entries
        /// through it.
        /// </summary>
        public static IReadOnlyList<DaqDeviceCapability> Entries => _entries;

        /// <summary>
        /// Searches the table in order. Version 23 with sub-version 16 skips the 0 to 15 entry and
        /// returns the 16 to 41 entry, whose gains add 256. Version 20 with sub-version 14 gets the
        /// entry whose rates add 250. An unknown version such as 8 returns null, so callers must
        /// handle null.
        /// </summary>
        public static DaqDeviceCapability? Resolve(byte version, byte subVersion)
        {
            for (var i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                if (entry.Matches(version, subVersion)) return entry;
            }
            return null;
        }
    }
}
