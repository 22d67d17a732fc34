/*
 * Upgrades a gameplay configuration only when its JSON is structurally identical to one of five
 * embedded frozen defaults, replacing it with the current defaults serialized from the perk
 * registry. Any other input, including malformed or oversized JSON, comes back unchanged with a
 * diagnostic saying why.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Weldero.Core
{
    /// <summary>
    /// Upgraded is true only when Json was replaced; otherwise Json holds the caller's input.
    /// </summary>
    public sealed class GameplayConfigUpgradeResult
    {
        public bool Upgraded { get; internal set; }
        public string Json { get; internal set; } = "";
        public string FromVersion { get; internal set; } = "";
        public string ToVersion { get; internal set; } = "0.5.4";
        public string Diagnostic { get; internal set; } = "";
    }

    /// <summary>
    /// Safely replaces a profile that is still exactly one of the shipped frozen defaults.
    /// Customized configuration and saved items are left untouched.
    /// </summary>
    public static class GameplayConfigUpgrade
    {
        public const string LegacyDefaultVersion = "0.1.0";

        public static string LegacyDefaultJson() => FrozenDefaultJson(LegacyDefaultVersion);
        /// <summary>
        /// Only five versions are accepted, each mapped to an embedded resource named after it; a
        /// missing resource throws InvalidOperationException.
        /// </summary>
        public static string FrozenDefaultJson(string version)
        {
            if (version != LegacyDefaultVersion && version != "0.2.0" && version != "0.2.1"
                && version != "0.4.4" && version != "0.5.3")
                throw new ArgumentException("No frozen default exists for version " + version, nameof(version));
            using (var stream = typeof(GameplayConfigUpgrade).Assembly.GetManifestResourceStream("Weldero.Core.Defaults.v" + version + ".json")
                ?? throw new InvalidOperationException("The frozen " + version + " default configuration resource is missing."))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }

        public static GameplayConfigUpgradeResult UpgradeUntouchedDefaults(string json)
        {
            // Starting from the input means every early return hands back the caller's text
            // untouched; null becomes an empty string.
            var result = new GameplayConfigUpgradeResult { Json = json ?? "" };
            if (string.IsNullOrWhiteSpace(json) || json.Length > 2_097_152)
            {
                result.Diagnostic = "Configuration was preserved unchanged; it is empty or exceeds the supported size.";
                return result;
            }
            try
            {
                // Comments are ignored and duplicate property names fail, so a commented copy of a
                // default still matches while an ambiguous file is left alone.
                var settings = new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error, CommentHandling = CommentHandling.Ignore };
                var live = JObject.Parse(json, settings);
                // The current default is serialized from a fresh configuration and parsed again,
                // so both sides of the comparison are token trees.
                var current = JsonConvert.SerializeObject(new GameplayConfig { Perks = Registry.CreateDefault(applyPlacementPolicy: true) }, Formatting.Indented);
                // Already current: FromVersion is set, but Upgraded stays false and Json keeps the
                // input.
                if (JToken.DeepEquals(live, JObject.Parse(current, settings)))
                {
                    result.FromVersion = "0.5.4";
                    result.Diagnostic = "Configuration already matches the 0.5.4 defaults; no file change is needed.";
                    return result;
                }
                // Checked newest first; the first frozen default that matches sets FromVersion.
                foreach (var legacy in new[] { "0.5.3", "0.4.4", "0.2.1", "0.2.0", LegacyDefaultVersion })
                    if (JToken.DeepEquals(live, JObject.Parse(FrozenDefaultJson(legacy), settings)))
                    {
                        result.FromVersion = legacy;
                        break;
                    }
                if (result.FromVersion.Length == 0)
                {
                    result.Diagnostic = "Configuration preserved unchanged. Only complete untouched 0.1.0, 0.2.0, 0.2.1, 0.4.4 or 0.5.3 defaults are automatically upgraded (0.4.5 through 0.5.3 share the same defaults). For customized settings, compare perk definitions and rarity allocations with the shipped defaults; existing saved items are unchanged.";
                    return result;
                }
                // Json becomes the indented serialization of the current defaults, not the input.
                result.Json = current;
                result.Upgraded = true;
                result.Diagnostic = "Untouched default gameplay configuration upgraded from " + result.FromVersion + " to 0.5.4. Existing item Fateprints and prepared-transaction snapshots are unchanged.";
                return result;
            }
            catch (JsonException exception)
            {
                // Only JSON errors are caught; a missing embedded resource still throws
                // InvalidOperationException out of this method.
                result.Diagnostic = "Configuration preserved unchanged because its JSON could not be safely compared: " + exception.Message;
                return result;
            }
        }
    }
}
