/*
 * Loads and unloads the module as the game does. The stand-in game's state is static and Harmony
 * patches are process-wide, so the tests run one at a time.
 */
using System.Linq;
using DRADATO.WandererRelationships;
using HarmonyLib;
using TaleWorlds.MountAndBlade;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WandererRelationships.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void LoadAttachesThePregnancyPatchAndUnloadRemovesIt()
        {
            MBSubModuleBase module = new WandererRelationshipsSubModule();
            module.OnSubModuleLoad();
            Assert.True(ConcubineConceptionContext.PatchApplied);

            module.OnSubModuleUnloaded();
            Assert.False(ConcubineConceptionContext.PatchApplied);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(WandererRelationshipsSubModule.HarmonyId));
        }
    }
}
