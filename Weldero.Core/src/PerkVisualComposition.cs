/*
 * Turns per-channel strengths into a display composition of at most two weighted layers, with a
 * name and a key. Select, or FromEncoded after decoding integer strengths, scans the twelve
 * PerkVisualPalette channels in order. It keeps the two strongest positive values and hands them
 * to the private constructor. The constructor builds an empty, single or paired list of
 * PerkVisualLayer objects, splits the weight between body and accent, and takes the name from a
 * fixed triangular title table or from the palette's channel names. PerkVisualPalette also holds a
 * fixed lookup from perk ids to channel numbers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Weldero.Core
{
    /// <summary>One visible runic contribution in a selected Fateprint composition.</summary>
    public sealed class PerkVisualLayer
    {
        public int Channel { get; }
        public double Strength { get; }
        /// <summary>
        /// For a lone layer Weight is 1; for a pair the body and accent weights add up to 1.
        /// </summary>
        public double Weight { get; }
        public PerkVisualLayerRole Role { get; }

        /// <summary>
        /// Internal, so layers are only built inside this assembly, here by the composition
        /// constructor.
        /// </summary>
        internal PerkVisualLayer(int channel, double strength, double weight,
            PerkVisualLayerRole role)
        {
            Channel = channel;
            Strength = strength;
            Weight = weight;
            Role = role;
        }
    }

    /// <summary>
    /// The canonical visual composition of a genuine Fateprint. It intentionally
    /// exposes no win margin or optional third runner-up.
    /// </summary>
    public sealed class PerkVisualComposition
    {
        public IReadOnlyList<PerkVisualLayer> Layers { get; }
        /// <summary>
        /// Accessors for a missing layer return -1 for a channel and 0 for strength or weight, the
        /// same sentinels Select starts from, so a Dormant composition reads as channel -1 with no
        /// strength.
        /// </summary>
        public int PrimaryChannel => Layers.Count > 0 ? Layers[0].Channel : -1;
        public int SecondaryChannel => Layers.Count > 1 ? Layers[1].Channel : -1;
        public double PrimaryStrength => Layers.Count > 0 ? Layers[0].Strength : 0;
        public double SecondaryStrength => Layers.Count > 1 ? Layers[1].Strength : 0;
        public double PrimaryWeight => Layers.Count > 0 ? Layers[0].Weight : 0;
        public double SecondaryWeight => Layers.Count > 1 ? Layers[1].Weight : 0;
        /// <summary>
        /// IsVisible is false only for the Dormant composition; IsPair needs both a primary and a
        /// secondary layer.
        /// </summary>
        public bool IsVisible => Layers.Count > 0;
        public bool IsPair => Layers.Count > 1;
        public string Name { get; }
        public string PairKey { get; }

        /// <summary>
        /// One shared read-only empty list serves every Dormant composition.
        /// </summary>
        static readonly IReadOnlyList<PerkVisualLayer> Empty =
            new ReadOnlyCollection<PerkVisualLayer>(Array.Empty<PerkVisualLayer>());

        /// <summary>
        /// Row i holds the titles for pairs (i, j) with j above i, so it has 11 - i entries; the 11
        /// rows give 66 titles, one for each unordered pair of the 12 channels.
        /// </summary>
        static readonly string[][] PairTitles =
        {
            new[]{"Cinder Rime","Stormforge","Sulphur Bloom","Ghostfire","Forgeheart","Hearthguard","Emberroot","Firewind","Crimson Cinder","Runefire","Steamwake"},
            new[]{"Stormglass","Rimevenom","Pale Revenant","Coldsteel","Rimeguard","Winterbloom","Snowdrift","Frozen Heart","Glacial Script","Deep Ice"},
            new[]{"Stormblight","Stormwraith","Thundersteel","Stormward","Rootstorm","Tempest","Bloodstorm","Stormscript","Stormtide"},
            new[]{"Pale Blight","Venomsteel","Thornward","Wild Venom","Blightwind","Bloodthorn","Venomscript","Brackish Tide"},
            new[]{"Ghoststeel","Soulward","Ancestral Grove","Wraithwind","Blood Oath","Soulscript","Phantom Tide"},
            new[]{"Oathsteel","Rootsteel","Windsteel","Crimson Edge","Runesteel","Tidesteel"},
            new[]{"Groveward","Windguard","Crimson Oath","Runeward","Tideguard"},
            new[]{"Leafwind","Lifebloom","Elder Script","Springtide"},
            new[]{"Crimson Gale","Windscript","Seabreeze"},
            new[]{"Bloodscript","Crimson Tide"},
            new[]{"Tidescript"}
        };

        /// <summary>
        /// Select passes a secondaryStrength no larger than primaryStrength and, whenever a primary
        /// exists, a positive primaryStrength, which the accent weight division below relies on.
        /// </summary>
        private PerkVisualComposition(int primary, double primaryStrength, int secondary, double secondaryStrength)
        {
            // With no primary a secondary is never set either, since Select fills secondary only
            // after a primary exists.
            if (primary < 0)
            {
                Layers = Empty;
                Name = "Dormant";
                PairKey = "none";
                return;
            }
            if (secondary < 0)
            {
                // A single channel fills the whole composition: weight 1 in the Body role.
                Layers = new ReadOnlyCollection<PerkVisualLayer>(new[]
                    { new PerkVisualLayer(primary, primaryStrength, 1, PerkVisualLayerRole.Body) });
                Name = PerkVisualPalette.Name(primary);
                // A single-channel key is the bare channel number, such as "3", while pairs use
                // "first:second"; invariant culture keeps the digits independent of the current
                // locale.
                PairKey = primary.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return;
            }
            // The accent gets 0.34 times the strength ratio, at most 0.34 since the secondary strength never exceeds the
            // primary; with 0.8 and 0.4 the layers weigh 0.83 and 0.17.
            var weight = 0.34 * secondaryStrength / primaryStrength;
            // Body comes first in Layers, so the Primary accessors read index 0 and the Secondary
            // accessors index 1.
            Layers = new ReadOnlyCollection<PerkVisualLayer>(new[]
            {
                new PerkVisualLayer(primary, primaryStrength, 1 - weight, PerkVisualLayerRole.Body),
                new PerkVisualLayer(secondary, secondaryStrength, weight, PerkVisualLayerRole.Accent)
            });
            // The key and title use the sorted channel pair, so the same two channels give the
            // same name whichever one is primary.
            var first = Math.Min(primary, secondary);
            var second = Math.Max(primary, secondary);
            PairKey = first.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                second.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Row first holds pairs with channels above first: index second - first - 1, so
            // channels 2 and 5 read row 2, entry 2.
            Name = PairTitles[first][second - first - 1];
        }

        /// <summary>Chooses the two strongest distinct channels without ordering ties.</summary>
        public static PerkVisualComposition Select(Func<int, double> strength)
        {
            if (strength == null)
                throw new ArgumentNullException("strength");
            // -1 marks that no channel has been chosen yet, and 0.0 is the bar to beat, so only a
            // positive strength can become primary or secondary.
            var primary = -1;
            var secondary = -1;
            var first = 0.0;
            var second = 0.0;
            // Channels are read in ascending order and the callback is called once for each; that
            // order decides every tie.
            for (var channel = 0; channel < PerkVisualPalette.ChannelCount; channel++)
            {
                var value = strength(channel);
                // NaN, infinite and non-positive strengths count as absent; strengths above 1 are
                // capped, so ties at 1.0 keep the earlier channel.
                if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                    continue;
                value = Math.Min(1.0, value);
                // Strict comparison means a tie never displaces the earlier channel; an equal
                // later value can still take second place.
                if (value > first)
                {
                    // A new leader pushes the old primary down to secondary. With strengths 0.5,
                    // 0.9, 0.9 and 0.3 on channels 0 to 3, channel 1 displaces channel 0, channel
                    // 2 ties at 0.9 and takes second place, and channel 3 changes nothing, giving
                    // primary 1 and secondary 2.
                    secondary = primary;
                    second = first;
                    primary = channel;
                    first = value;
                }
                else if (value > second)
                {
                    // A value equal to the current primary, or one between the two leaders, lands
                    // here and replaces only the secondary.
                    secondary = channel;
                    second = value;
                }
            }
            // If only one channel is positive, secondary stays -1 and a single-layer composition
            // results; if none is, both stay -1 and the result is Dormant.
            return new PerkVisualComposition(primary, first, secondary, second);
        }

        /// <summary>Interprets positive dimensions with zero absence and value + 1 encoding.</summary>
        public static PerkVisualComposition FromEncoded(IReadOnlyList<int> strengths)
        {
            // Indices past the end of the list read as strength 0. With 5001 at index 3, channel 3
            // gets (5001 - 1) / 10000 = 0.5.
            if (strengths == null)
                throw new ArgumentNullException("strengths");
            // Decodes EncodedStrength: 0 and 1 mean absent, 2 to 10001 map to 0.0001 to 1.0, and
            // anything beyond is ignored.
            return Select(channel => channel < strengths.Count && strengths[channel] > 1 &&
                strengths[channel] <= 10001
                    ? (strengths[channel] - 1) / 10000.0
                    : 0);
        }
    }

    /// <summary>Fixed canonical order and palette for every cataloged quality-driven dimension.</summary>
    public static class PerkVisualPalette
    {
        /// <summary>
        /// Matches the 12 entries of Names and the 11 rows of PairTitles, which together cover
        /// channels 0 to 11.
        /// </summary>
        public const int ChannelCount = 12;

        /// <summary>
        /// Indexed by channel number; Name reads it behind a range check.
        /// </summary>
        static readonly string[] Names =
        {
            "Ember","Rime","Storm","Venom","Soul","Steel",
            "Aegis","Verdant","Gale","Blood","Rune","Tidal"
        };

        /// <summary>Maps supportive and payload perk identifiers to their shared visual dimension.</summary>
        public static IReadOnlyDictionary<string, int> Mappings { get; } = BuildMappings();

        static IReadOnlyDictionary<string, int> BuildMappings()
        {
            // Ordinal comparison, so ids match only with exactly the same case and characters.
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            void Add(PerkVisualChannel channel, string ids)
            {
                // Dictionary.Add throws on a repeated id, so each id can belong to only one
                // channel.
                foreach (var id in ids.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    result.Add(id, (int)channel);
            }
            // Each call casts the PerkVisualChannel value to its int and registers every
            // space-separated id under that number.
            Add(PerkVisualChannel.Fire, "emberbound ward_fire");
            Add(PerkVisualChannel.Frost, "frostbound ward_frost winter_sovereign shield_rebuke");
            Add(PerkVisualChannel.Lightning, "stormspark thors_judgment ward_lightning");
            Add(PerkVisualChannel.Poison, "ward_poison");
            Add(PerkVisualChannel.Spirit, "ward_spirit");
            Add(PerkVisualChannel.Steel,
                "razor_edge punishing_blows crushing_force reinforced eternal_temper " +
                "opening_cut farshot point_blank guardbreaker followthrough flanking_edge " +
                "dueling_edge surrounded_edge relentless_edge grounded_impact highground " +
                "giant_hunter airborne_hunter steady_release pinning_shot longpoint broad_sweep " +
                "needlework hewing_edge hooked_edge long_haft twin_finish controlled_impact " +
                "ringing_blow high_thrust through_shot ambushers_edge phantom_strike tool_care repairing_touch " +
                "master_repair worldsmith careful_demolition artisan_renewal");
            Add(PerkVisualChannel.Aegis,
                "duelists_guard fortified ward_blunt ward_slash ward_pierce efficient_guard " +
                "firm_grip emergency_ward runic_guard steady_foothold heimdalls_bastion " +
                "guardians_wrath ancient_resolve undying_tenacity measured_parry anchor_stance guard_focus " +
                "oathkeepers_reserve fortress_oath weatherseal shield_breath shield_mending " +
                "shield_composure parry_riposte soul_shelter wardweave lingering_ward deflecting_guard " +
                "braced_guard counterpoise");
            Add(PerkVisualChannel.Verdant,
                "resource_breaker efficient_labor resource_magnet haulers_strength " +
                "builders_reach green_hands endurance recovery second_wind veinbreaker natures_favor " +
                "second_breath calm_heart patient_recovery deep_breath travelers_vigor ymirs_awakening " +
                "earths_bounty tireless_creator freyrs_garden yggdrasils_shelter fates_renewal " +
                "travelers_mercy norns_respite breath_of_hearth work_breath work_reserve pack_frame " +
                "work_recovery supply_sense measured_work rhythmic_work craftsman_trance field_second_wind " +
                "steady_supplies tool_courier slow_feast leveling_focus raising_focus seed_focus " +
                "cultivation_focus restoration_reserve verdant_clock deep_roots harvest_moon " +
                "earthshaper stoneweaver pathfinder terraced_wisdom earthshaker");
            Add(PerkVisualChannel.Gale,
                "efficient_strikes quickstrike quick_draw rapid_reload steady_aim lightweight " +
                "swift_labor extended_reach fleetfoot tireless nimble springstep soft_landing " +
                "windstep bifrost_stride work_stride tool_grace featherbound longstride skyward_leap " +
                "storm_step martial_rhythm duelist_step blade_pivot haft_balance rising_tempo spear_cast sweeping_reserve pugilist_flow " +
                "trueflight snap_shot reserve_crank mobile_guard valkyrie_poise muffled_steps " +
                "quiet_steps hushed_steel silent_string quiet_construction");
            Add(PerkVisualChannel.Blood,
                "vitality executioner fenrirs_hunger fatebreaker desperate_edge " +
                "retaliation_edge tyrs_measure bloodstar bloodcraft");
            Add(PerkVisualChannel.Rune,
                "runic_potency eitr_efficiency runic_reservoir runic_flow runic_reserve " +
                "runic_echo runic_momentum runic_rebound spellbattery runesurge arcane_precision " +
                "spell_repair sorcerers_breath wide_sigil spellweaver runic_afterglow " +
                "focused_burst steady_formula cinder_hunter frozen_focus einherjars_return " +
                "shadowweave camp_memory");
            Add(PerkVisualChannel.Tidal,
                "patient_angler long_cast riverstride aegirs_favor rain_shedding rainwalker " +
                "luring_glimmer hook_window bait_keeper unbroken_line stillwater_pact tidal_memory " +
                "hooked_fortune wet_conduit tether_efficiency " +
                "tether_slack");
            // Wrapped read-only so callers of Mappings cannot change the table after it is built.
            return new ReadOnlyDictionary<string, int>(result);
        }

        public static string Name(int channel)
        {
            // Channels out of range name as Dormant, the same name used for an empty composition.
            return channel >= 0 && channel < Names.Length ? Names[channel] : "Dormant";
        }

        /// <summary>
        /// Returns false for an id that is not in the table; a null id throws from the underlying
        /// dictionary.
        /// </summary>
        public static bool TryGetChannel(string id, out int channel)
        {
            return Mappings.TryGetValue(id, out channel);
        }
    }
}
