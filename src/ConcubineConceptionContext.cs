/*
 * Makes the game's pregnancy record name a chosen father instead of the mother's spouse. A caller
 * pushes a mother and father pair with Begin, triggers the game's conception, then calls End to
 * pop the pair. While the pair is on the stack, the transpiled ChildConceived calls
 * ResolveFatherForRecord at the spot where it would read Hero.Spouse. RefreshPatchStatus must run
 * after patching, because PatchApplied reports true only when the rewrite happened and is attached
 * under this owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;

namespace DRADATO.WandererRelationships
{
    internal static class ConcubineConceptionContext
    {
        /// <summary>
        /// Each thread gets its own stack. Begin creates it lazily, because an initializer on a
        /// ThreadStatic field would run only for the first thread.
        /// </summary>
        [ThreadStatic] private static Stack<Tuple<Hero, Hero>> _parents;
        private static bool _patchAttached;

        internal static bool PatchApplied => _patchAttached && PregnancyFatherPatch.RewriteApplied;

        internal static void Begin(Hero mother, Hero father)
        {
            if (mother == null) throw new ArgumentNullException(nameof(mother));
            if (father == null) throw new ArgumentNullException(nameof(father));
            (_parents ?? (_parents = new Stack<Tuple<Hero, Hero>>())).Push(Tuple.Create(mother, father));
        }

        internal static void End()
        {
            // A null or empty stack makes End a no-op. Only the top pair is removed, so Begin and
            // End calls must pair up in last-in, first-out order.
            if (_parents?.Count > 0) _parents.Pop();
        }

        internal static Hero ResolveFather(Hero mother, Hero originalSpouse)
        {
            // Enumerating a Stack goes from newest to oldest, so the most recent Begin for this
            // mother wins. For example, after Begin(A, B) then Begin(A, C), asking for A returns
            // C.
            if (mother != null && _parents != null)
                foreach (Tuple<Hero, Hero> pair in _parents)
                    if (ReferenceEquals(mother, pair.Item1)) return pair.Item2;
            return originalSpouse;
        }

        /// <summary>
        /// This replaces the get_Spouse call and has the same shape: it takes the Hero already on
        /// the evaluation stack and returns a Hero, so the surrounding IL stays balanced.
        /// </summary>
        internal static Hero ResolveFatherForRecord(Hero mother)
            => ResolveFather(mother, mother.Spouse);

        internal static void RefreshPatchStatus(string owner)
        {
            MethodInfo target = PregnancyFatherPatch.TargetMethod();
            MethodInfo transpiler = AccessTools.Method(typeof(PregnancyFatherPatch), "Transpiler");
            // Only this class's own Transpiler registered under the given owner counts;
            // transpilers from other owners on the same method are ignored.
            _patchAttached = PregnancyFatherPatch.Validate(out _)
                && target != null
                && Harmony.GetPatchInfo(target)?.Transpilers.Any(p => p.owner == owner && p.PatchMethod == transpiler) == true;
        }

        internal static void Reset()
        {
            // Only the calling thread's stack is cleared.
            _parents?.Clear();
            _patchAttached = false;
        }
    }

    [HarmonyPatch]
    internal static class PregnancyFatherPatch
    {
        internal static bool RewriteApplied { get; private set; }

        internal static MethodInfo TargetMethod()
            => AccessTools.Method(typeof(PregnancyCampaignBehavior), "ChildConceived", new[] { typeof(Hero) });

        internal static bool Validate(out string reason)
        {
            MethodInfo target = TargetMethod();
            MethodInfo getter = AccessTools.PropertyGetter(typeof(Hero), "Spouse");
            // The rewrite depends on an instance method returning void and on a Spouse getter that
            // exists.
            if (target == null || target.IsStatic || target.ReturnType != typeof(void) || getter == null)
            {
                reason = "Native pregnancy-record callback signature is unavailable.";
                return false;
            }

            // The original IL must contain exactly one Spouse read. With zero reads or several
            // reads, there is no single read to replace with confidence.
            int reads = PatchProcessor.GetOriginalInstructions(target).Count(i => i.Calls(getter));
            if (reads != 1)
            {
                reason = $"Expected one native pregnancy father read; found {reads}.";
                return false;
            }
            reason = "Native ChildConceived(Hero) contains one audited spouse read for Pregnancy.Father.";
            return true;
        }

        /// <summary>
        /// Harmony calls Prepare before patching this class, and a false result skips the class
        /// entirely, so a failed audit leaves the game method untouched.
        /// </summary>
        private static bool Prepare() => Validate(out _);

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> output = instructions.ToList();
            MethodInfo getter = AccessTools.PropertyGetter(typeof(Hero), "Spouse");
            RewriteApplied = false;
            // The read count is checked again on the instructions Harmony passes in. Any count
            // other than one returns them unchanged and leaves RewriteApplied false.
            if (output.Count(i => i.Calls(getter)) != 1) return output;

            MethodInfo resolver = AccessTools.Method(typeof(ConcubineConceptionContext), nameof(ConcubineConceptionContext.ResolveFatherForRecord));
            foreach (CodeInstruction instruction in output)
                if (instruction.Calls(getter))
                {
                    // The opcode becomes Call rather than Callvirt because the resolver is a
                    // static method.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = resolver;
                }
            RewriteApplied = true;
            return output;
        }
    }
}
