/*
 * What the config file selects at start, each in the built example run as a child process with
 * the config lines written first: the self-test after the load, the catalog dump file, and values
 * the config cannot take falling back to their defaults.
 */
using UltimateCombatArena.Core.Chests;
using Xunit;

namespace UltimateCombatArena.Tests.Plugin;

/// <summary>
/// Each test starts its own child process and does not use the shared game fixture.
/// </summary>
public class StartConfigTests
{
    [Fact]
    public void SelfTestOnLoadLogsTheSelfTestAfterTheLoad()
    {
        // RunExample writes the config text, runs the example, then passes its output and its game
        // folder to the check.
        GameFixture.RunExample("[Diagnostics]\nSelfTestOnLoad = True\n", (output, folder) =>
        {
            int loaded = output.IndexOf("Game mode 'UcaRun' registered (index ", StringComparison.Ordinal);
            // InRange checks that the registration line comes before the self-test header. If the
            // header were missing, IndexOf would return -1, the range would become 0 to -1, and
            // the check would fail.
            Assert.InRange(loaded, 0, output.IndexOf("[SelfTest] Ultimate Combat Arena 0.16.1 ", StringComparison.Ordinal));
            Assert.Contains("[SelfTest] Drop catalog:\nWhite: 4 droppable, 6 excluded", output);
            // Every chest type must report its own run of 20000 simulated openings.
            foreach (ChestType type in Enum.GetValues<ChestType>())
            {
                Assert.Contains($"[SelfTest] {type} chest x20000, price rounds 1-5: ", output);
            }
            // Splitting on the marker and subtracting one counts how often it occurs; five
            // sections must each report zero failures.
            Assert.Equal(5, output.Split("  failures: 0; ").Length - 1);
            Assert.Contains("[SelfTest] finished.", output);
            Assert.DoesNotContain("[Error", output);
        });
    }

    [Fact]
    public void DevScenarioCatalogDumpWritesTheCatalogFile()
    {
        GameFixture.RunExample("[Diagnostics]\nDevScenario = CatalogDump\n", (output, folder) =>
        {
            string file = Path.Combine(folder, "UCA-catalog.txt");
            Assert.Contains($"[DevScenario] Catalog written: {file} (", output);
            Assert.Contains("[DevScenario] RESULT: PASS", output);
            string catalog = File.ReadAllText(file);
            Assert.Contains("## Survivors (4)", catalog);
            Assert.Contains("survivor Huntress body=HuntressBody ", catalog);
            Assert.Contains("  ai master EngiMonsterMaster", catalog);
            Assert.Contains("equipment Fruit 'EQUIPMENT_FRUIT_NAME' ", catalog);
            // SelfTestOnLoad stays at its default (off) here, so the dump runs without a
            // self-test.
            Assert.DoesNotContain("[SelfTest]", output);
        });
    }

    [Fact]
    public void ValuesTheConfigCannotTakeFallBackToTheirDefaults()
    {
        // "Banana" is no key, so the shop key falls back to B, while G is accepted. "maybe" is no
        // boolean, so the self-test stays off, and the lowercase "catalogdump" is not taken, so no
        // scenario runs and no catalog file is written.
        const string config = "[Client]\nShopKey = Banana\nReadyKey = G\n\n[Diagnostics]\nSelfTestOnLoad = maybe\nDevScenario = catalogdump\n";
        GameFixture.RunExample(config, (output, folder) =>
        {
            Assert.Contains("Shop menu key: B, ready key: G.", output);
            Assert.Contains("Game mode 'UcaRun' registered", output);
            Assert.DoesNotContain("[SelfTest]", output);
            Assert.DoesNotContain("[DevScenario]", output);
            Assert.False(File.Exists(Path.Combine(folder, "UCA-catalog.txt")));
        });
    }
}
