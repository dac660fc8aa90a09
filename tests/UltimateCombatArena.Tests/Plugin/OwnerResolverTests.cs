/*
 * The public API another mod calls (UcaApi.RegisterOwnerResolver): a summon the game doesn't
 * model names its owner through the mod's resolver, and the owner chain, the minion lists and the
 * game's own minion ownership read through it.
 */
using RoR2;
using UltimateCombatArena.Example;
using UltimateCombatArena.Match;
using UnityEngine;
using Xunit;

namespace UltimateCombatArena.Tests.Plugin;

[Collection("Game")]
public sealed class OwnerResolverTests
{
    [Fact]
    public void ASummonTheGameDoesNotModelIsAttributedToItsOwnerThroughTheResolver()
    {
        CharacterMaster owner = new GameObject("ResolverOwner").AddComponent<CharacterMaster>();
        CharacterMaster stranger = new GameObject("ResolverStranger").AddComponent<CharacterMaster>();
        // The other mod's summon: a master with a body and no minion ownership of the game's.
        CharacterMaster summon = new GameObject("ModSummon").AddComponent<CharacterMaster>();
        summon.bodyPrefab = BodyCatalog.FindBodyPrefab("CommandoBody");
        summon.Respawn(Vector3.zero, Quaternion.identity);
        // A minion the game gives the summon, as a skill of its body would.
        CharacterMaster minion = new MasterSummon
        {
            masterPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindAiMasterIndexForBody(BodyCatalog.FindBodyIndex("EngiBody"))),
            position = Vector3.right * 3f,
            summonerBodyObject = summon.GetBody().gameObject,
        }.Perform();
        try
        {
            Assert.Same(summon, OwnershipService.RootOwner(summon));
            Assert.Same(summon, OwnershipService.RootOwner(minion));
            Assert.Empty(OwnershipService.MinionsOf(owner));

            // A failing resolver is passed over; the game's own ownership wins over a resolver's claim.
            UcaApi.RegisterOwnerResolver(m => m == summon ? throw new InvalidOperationException("broken") : null);
            UcaApi.RegisterOwnerResolver(m => m == summon ? owner : m == minion ? stranger : null);
            string log = GameFixture.Capture(() => Assert.Same(owner, OwnershipService.RootOwner(summon)));
            Assert.Contains("An ownership resolver failed: broken", log);
            GameFixture.Capture(() =>
            {
                Assert.Same(owner, OwnershipService.RootOwner(minion));
                Assert.Equal(new[] { summon, minion }.OrderBy(m => m.GetInstanceID()),
                    OwnershipService.MinionsOf(owner).OrderBy(m => m.GetInstanceID()));
                Assert.Empty(OwnershipService.MinionsOf(stranger));
            });
        }
        finally
        {
            foreach (CharacterMaster master in new[] { owner, stranger, summon, minion })
            {
                UnityEngine.Object.Destroy(master.GetBody() ? master.GetBody().gameObject : null);
                UnityEngine.Object.Destroy(master.gameObject);
            }
            GameHost.RunFrames(1);
        }
    }
}
