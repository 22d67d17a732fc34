/*
 * Tests of the core pieces, each built from fresh inputs by the helpers below, so no test shares
 * state with another. Roll feeds an iron-sword profile and the default gameplay configuration to
 * FateGenerator with four deterministic random sources, so a seed fixes the whole fateprint. Other
 * tests validate and upgrade configuration JSON and round-trip a fateprint through its serializer.
 * They also compare gear scores with and without rolled perks, reopen authority storage after its
 * key is deleted, walk forge transactions through their states, and read windows of a damage
 * ledger.
 */
using Newtonsoft.Json;
using Weldero.Core;
using Xunit;

namespace Weldero.Tests.Core;

public class CoreTests
{
    /// <summary>
    /// The capability set compares ordinally, so a capability spelled with other casing would not
    /// match.
    /// </summary>
    static ItemProfile Sword() => new() { Prefab = "SwordIron", Category = "melee", Capabilities = new(StringComparer.Ordinal) { "physical", "attack_stamina", "stagger_damage", "block", "durability", "weight" } };
    static GameplayConfig Defaults() => new() { Perks = Registry.CreateDefault(true) };

    /// <summary>
    /// Seed s drives four sources seeded s to s + 3 and names the ids after it: Roll(21) uses
    /// "tx-21" and "item-21".
    /// </summary>
    static Fateprint Roll(ulong seed) =>
        new FateGenerator(Defaults(), new DeterministicRandomSource(seed), new DeterministicRandomSource(seed + 1), new DeterministicRandomSource(seed + 2), new DeterministicRandomSource(seed + 3))
            .Roll(Sword(), "tx-" + seed, "item-" + seed, "crafter", "Crafter");

    [Fact]
    public void RollIsRepeatableForASeedAndHoldsKnownPerks()
    {
        var first = Roll(21);
        // Two rolls are compared by their JSON text, since the fateprint objects are distinct
        // instances.
        Assert.Equal(JsonConvert.SerializeObject(first), JsonConvert.SerializeObject(Roll(21)));
        // The rarity and the count of four perks are pinned to seed 21 with the default registry,
        // so changing the generator or the defaults changes them.
        Assert.Equal("very_rare", first.RarityId);
        var known = Registry.CreateDefault(true).Select(p => p.Id).ToHashSet();
        Assert.Equal(4, first.Perks.Count);
        Assert.All(first.Perks, p => Assert.Contains(p.Id, known));
        Assert.Equal("item-21", first.ItemId);
    }

    [Fact]
    public void ValidatorAcceptsDefaultsAndReportsABrokenConfiguration()
    {
        Assert.Empty(ConfigurationValidator.Validate(Defaults()));
        var broken = Defaults();
        broken.PerkPlacementVersion = 9;
        // Appends a JSON deep copy of the first perk, a second definition with the same content
        // but not the same instance. Together with the placement version 9, this gives the
        // validator at least two faults.
        broken.Perks.Add(JsonConvert.DeserializeObject<PerkDefinition>(JsonConvert.SerializeObject(broken.Perks[0])));
        var errors = ConfigurationValidator.Validate(broken);
        Assert.Contains(errors, e => e.Contains("placement policy"));
        Assert.True(errors.Count >= 2);
    }

    [Fact]
    public void UntouchedFrozenDefaultIsUpgradedAndACustomisedFileIsKept()
    {
        // The test expects this upgrade to report "0.5.3" as the version it came from and to set
        // PerkPlacementVersion to 1.
        var upgraded = GameplayConfigUpgrade.UpgradeUntouchedDefaults(GameplayConfigUpgrade.FrozenDefaultJson("0.4.4"));
        Assert.True(upgraded.Upgraded);
        Assert.Equal("0.5.3", upgraded.FromVersion);
        Assert.Equal(1, JsonConvert.DeserializeObject<GameplayConfig>(upgraded.Json).PerkPlacementVersion);

        var custom = Newtonsoft.Json.Linq.JObject.Parse(GameplayConfigUpgrade.LegacyDefaultJson());
        // One changed limit makes the file count as customised. It then comes back as the
        // identical text and is not upgraded.
        custom["Limits"]["MovementSpeedPercent"] = 40;
        var kept = GameplayConfigUpgrade.UpgradeUntouchedDefaults(custom.ToString());
        Assert.False(kept.Upgraded);
        Assert.Equal(custom.ToString(), kept.Json);

        // Current defaults need no upgrade and report "0.5.4".
        var current = GameplayConfigUpgrade.UpgradeUntouchedDefaults(JsonConvert.SerializeObject(Defaults()));
        Assert.False(current.Upgraded);
        Assert.Equal("0.5.4", current.FromVersion);
    }

    [Fact]
    public void FateprintSerializesAndReadsBack()
    {
        var fate = Roll(11);
        var read = FateprintSerializer.Deserialize(FateprintSerializer.Serialize(fate));
        Assert.True(read.IsValid, read.Diagnostic);
        Assert.Equal(JsonConvert.SerializeObject(fate), JsonConvert.SerializeObject(read.Value));
        // Malformed JSON gives an invalid result rather than an exception.
        Assert.False(FateprintSerializer.Deserialize("{not json").IsValid);
    }

    [Fact]
    public void GearScoreRisesWithTheRolledPerks()
    {
        var fate = Roll(3);
        var stats = new GearScoreStats { PhysicalDamage = 55 };
        // Both evaluations share stats, base rating and identity, so only the perks can account
        // for the higher score.
        var bare = GearScoreEngine.Evaluate(new GearScoreItem { Identity = "a", Profile = Sword(), Stats = stats, BaseRating = 40 }, Defaults());
        var rolled = GearScoreEngine.Evaluate(new GearScoreItem { Identity = "a", Profile = Sword(), Stats = stats, BaseRating = 40, Perks = fate.Perks }, Defaults());
        Assert.True(bare.Score > 0);
        Assert.NotEmpty(fate.Perks);
        Assert.True(rolled.Score > bare.Score);
    }

    [Fact]
    public void AuthorityStorageCreatesKeyIdentityAndBackupThenReopensTheSameIdentity()
    {
        var root = Directory.CreateTempSubdirectory("weldero-auth").FullName;
        string data = Path.Combine(root, "data"), backup = Path.Combine(root, "backup"), legacy = Path.Combine(root, "legacy");
        var first = AuthorityStorage.Open(data, backup, legacy);
        Assert.True(File.Exists(Path.Combine(data, AuthorityStorage.KeyFileName)));
        Assert.True(File.Exists(Path.Combine(data, AuthorityStorage.IdentityFileName)));
        Assert.True(File.Exists(Path.Combine(backup, AuthorityStorage.KeyFileName)));
        // With the data copy of the key gone, the second Open must still give the first
        // fingerprint. The backup copy written by the first Open is there to supply it.
        File.Delete(Path.Combine(data, AuthorityStorage.KeyFileName));
        Assert.Equal(first.Fingerprint, AuthorityStorage.Open(data, backup, legacy).Fingerprint);
    }

    [Fact]
    public void ForgeJournalMovesReforgeAndSalvageThroughTheirStates()
    {
        // Each persist callback overwrites saved with the journal's latest text, which the last
        // assert rebuilds a journal from.
        string saved = null;
        var journal = new ForgeTransactionJournal();
        journal.PrepareReforge("r1", "owner", "host", "req", "item", "{}", "{\"cost\":1}", s => saved = s);
        // Revealing before payment is refused. Reforge runs Prepare, ConfirmPayment (Paid),
        // RevealReforge (ChoiceReady), then DecideReforge (Kept, final).
        Assert.Throws<InvalidOperationException>(() => journal.RevealReforge("r1", "owner", "host", r => "{}", s => saved = s));
        Assert.Equal(ForgeState.Paid, journal.ConfirmPayment("r1", "owner", "host", "proof", s => saved = s).State);
        Assert.Equal(ForgeState.ChoiceReady, journal.RevealReforge("r1", "owner", "host", r => "{\"new\":1}", s => saved = s).State);
        var kept = journal.DecideReforge("r1", "owner", "host", ForgeDecision.Keep, s => saved = s);
        Assert.Equal(ForgeState.Kept, kept.State);
        Assert.True(kept.IsFinal);

        journal.PrepareSalvage("s1", "owner", "host", "req", "[]", "{}", s => saved = s);
        journal.ConfirmPayment("s1", "owner", "host", "proof", s => saved = s);
        Assert.Equal(ForgeState.SalvageReady, journal.ReadySalvage("s1", "owner", "host", s => saved = s).State);
        Assert.Equal(ForgeState.Completed, journal.CompleteSalvage("s1", "owner", "host", s => saved = s).State);
        // A journal rebuilt from the saved text still finds s1 completed, so the persisted form
        // carries each transaction's state.
        Assert.Equal(ForgeState.Completed, new ForgeTransactionJournal(saved).Find("s1", "owner", "host").State);
    }

    [Fact]
    public void LedgerSplitsEachHitByPerkWithinTheWindow()
    {
        var ledger = new DamageLedger();
        // Contribution amounts act as weights. Hit h1 deals 30, split 2:1 into 20 base and 10
        // razor_edge.
        Assert.True(ledger.Add("h1", 10, 30, new[] { new DamageContribution { SourceId = "base", Amount = 2 }, new DamageContribution { SourceId = "razor_edge", Amount = 1 } }));
        // A repeated hit id is refused even at another time.
        Assert.False(ledger.Add("h1", 11, 30, new[] { new DamageContribution { Amount = 1 } }));
        Assert.True(ledger.Add("h2", 20, 10, new[] { new DamageContribution { SourceId = "razor_edge", Amount = 5 } }));
        var window = ledger.Snapshot(20, 10);
        // The window of 10 ending at 20 leaves out h1 at time 10, keeping only h2's 10.
        Assert.Equal(10, window.TotalDamage, 6);
        var all = ledger.Snapshot(20, 60);
        Assert.Equal(40, all.TotalDamage, 6);
        // razor_edge gets 10 from h1 plus all 10 of h2, which makes 20 of the total 40.
        Assert.Equal(20, all.Sources.Single(s => s.SourceId == "razor_edge").Amount, 6);
    }
}
