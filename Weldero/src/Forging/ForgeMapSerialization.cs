/*
 * Rewrites Minimap.GetMapData so its two loops that write m_explored and m_exploredOthers one bool
 * at a time become single calls to WriteExplored, which emits the same bytes in chunks through
 * ZPackage's BinaryWriter. The rewrite happens only when the reflected members exist,
 * ZPackage.Write(bool) has the expected IL, each loop matches one exact pattern, and no other
 * owner transpiles GetMapData; otherwise the IL is left alone and a single warning is logged. Bulk
 * writing is also gated per thread by Scope, and WriteExplored falls back to per-bit writes
 * outside a scope.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ItemDrop = global::ItemDrop;

namespace Weldero.Forging
{
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetMapData))]
    internal static class ForgeMapSerialization
    {
        /// <summary>
        /// Enables bulk writing on the current thread while it is alive and restores the previous
        /// flag on Dispose, so scopes nest. The flag is set only when the bool-writer contract
        /// holds, nothing patches ZPackage.Write(bool), and GetMapData has no foreign transpiler.
        /// </summary>
        private sealed class ScopeToken : IDisposable
        {
            private bool _disposed;
            /// <summary>
            /// Field initializers run before the constructor body, so this captures the flag as it
            /// was before this scope changed it.
            /// </summary>
            private readonly bool _previous = _enabled;

            internal ScopeToken()
            {
                if (!NativeBooleanContract) { _enabled = false; return; }
                Patches patch = Harmony.GetPatchInfo(BooleanWrite);
                _enabled = NativeBooleanContract && (patch == null || patch.Owners.Count == 0) && !HasForeignTranspiler();
            }

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _enabled = _previous;
            }
        }

        /// <summary>
        /// Reflection lookups yield null when a member is missing; FieldContract and the IL checks
        /// reject those cases.
        /// </summary>
        private static readonly MethodInfo MapMethod = AccessTools.Method(typeof(Minimap), nameof(Minimap.GetMapData));
        private static readonly MethodInfo BooleanWrite = AccessTools.Method(typeof(ZPackage), nameof(ZPackage.Write), new Type[] { typeof(bool) });
        private static readonly FieldInfo Writer = AccessTools.Field(typeof(ZPackage), "m_writer");
        private static readonly FieldInfo Explored = AccessTools.Field(typeof(Minimap), "m_explored");
        private static readonly FieldInfo SharedExplored = AccessTools.Field(typeof(Minimap), "m_exploredOthers");
        private static readonly MethodInfo BitValue = AccessTools.PropertyGetter(typeof(BitArray), "Item");
        private static readonly MethodInfo BitLength = AccessTools.PropertyGetter(typeof(BitArray), nameof(BitArray.Length));
        private static readonly MethodInfo BulkEntry = AccessTools.Method(typeof(ForgeMapSerialization), nameof(WriteExplored));
        private static readonly FieldInfo Labels = AccessTools.Field(typeof(CodeInstruction), "labels");
        private static readonly bool NativeBooleanContract = SupportsBooleanWriter();
        private static bool _warned;

        /// <summary>
        /// Each thread has its own flag and buffers, starting as false and null.
        /// </summary>
        [ThreadStatic] private static bool _enabled;
        [ThreadStatic] private static int[] _bits;
        [ThreadStatic] private static byte[] _bytes;

        /// <summary>
        /// Accepts ZPackage.Write(bool) only if its 13 IL bytes are ldarg.0, ldfld m_writer,
        /// ldarg.1, callvirt BinaryWriter.Write(bool), ret. Only then does writing 0 or 1 bytes
        /// straight to m_writer match calling it once per bit. Any reflection failure counts as
        /// unsupported.
        /// </summary>
        private static bool SupportsBooleanWriter()
        {
            try
            {
                byte[] body = BooleanWrite.GetMethodBody()?.GetILAsByteArray();
                return Writer?.FieldType == typeof(BinaryWriter) && body != null && body.Length == 13 &&
                    body[0] == 0x02 && body[1] == 0x7B && body[6] == 0x03 && body[7] == 0x6F && body[12] == 0x2A &&
                    Equals(BooleanWrite.Module.ResolveField(BitConverter.ToInt32(body, 2)), Writer) &&
                    Equals(BooleanWrite.Module.ResolveMethod(BitConverter.ToInt32(body, 8)), typeof(BinaryWriter).GetMethod("Write", new[] { typeof(bool) }));
            }
            catch { return false; }
        }

        private static bool HasForeignTranspiler()
        {
            if (MapMethod == null) return true;
            Patches patch = Harmony.GetPatchInfo(MapMethod);
            // Any transpiler owned by another Harmony id counts as foreign, and a missing
            // GetMapData is treated the same way.
            return patch != null && patch.Transpilers.Any(item => item.owner != "peltafen.weldero");
        }

        internal static IDisposable Scope() { return new ScopeToken(); }

        private static bool FieldContract => MapMethod != null && Explored?.FieldType == typeof(BitArray) &&
            SharedExplored?.FieldType == typeof(BitArray) && Labels != null && typeof(IList).IsAssignableFrom(Labels.FieldType) &&
            BitValue != null && BitLength != null && BulkEntry != null;

        private static bool Prepare()
        {
            if (FieldContract && NativeBooleanContract) return true;
            WarnUnsupported();
            return false;
        }

        private static List<CodeInstruction> Unsupported(List<CodeInstruction> code)
        { WarnUnsupported(); return code; }

        private static void WarnUnsupported()
        {
            if (_warned) return;
            _warned = true;
            Plugin.LogWarning("Forge map serialization optimization is unavailable for this serializer or mod combination; native map saving remains active.");
        }

        [HarmonyPriority(Priority.Last)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            if (!FieldContract || !NativeBooleanContract || HasForeignTranspiler()) return Unsupported(code);
            // The second loop must start at least one full 18-instruction loop after the first.
            // Replacing the later loop first keeps the earlier index valid, because each
            // replacement shrinks 18 instructions to 7.
            int first = FindLoop(code, Explored), second = FindLoop(code, SharedExplored);
            if (first < 0 || second < first + 18) return Unsupported(code);
            ReplaceLoop(code, second);
            ReplaceLoop(code, first);
            return code;
        }

        /// <summary>
        /// Matches for (i = 0; i &lt; m_explored.Length; i++) package.Write(field[i]) as ldc.i4.0,
        /// stloc i, br to the condition, load package local, ldarg.0, ldfld field, ldloc i,
        /// get_Item, Write(bool), then i++ and the condition ldarg.0, ldfld m_explored, get_Length,
        /// blt back to the body. Labels confirm both branch targets. Returns -1 for no match or
        /// more than one match.
        /// </summary>
        private static int FindLoop(List<CodeInstruction> code, FieldInfo field)
        {
            int result = -1;
            for (int i = 0; i + 17 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldc_I4_0 || !IsStore(code[i + 1]) || !IsBranch(code[i + 2], OpCodes.Br, OpCodes.Br_S) || Local(code[i + 3]) < 0 ||
                    code[i + 4].opcode != OpCodes.Ldarg_0 || !code[i + 5].LoadsField(field) || Local(code[i + 6]) != Local(code[i + 1], true) ||
                    !code[i + 7].Calls(BitValue) || !code[i + 8].Calls(BooleanWrite) || Local(code[i + 9]) != Local(code[i + 1], true) ||
                    code[i + 10].opcode != OpCodes.Ldc_I4_1 || code[i + 11].opcode != OpCodes.Add || Local(code[i + 12], true) != Local(code[i + 1], true) ||
                    Local(code[i + 13]) != Local(code[i + 1], true) || code[i + 14].opcode != OpCodes.Ldarg_0 || !code[i + 15].LoadsField(Explored) ||
                    !code[i + 16].Calls(BitLength) || !IsBranch(code[i + 17], OpCodes.Blt, OpCodes.Blt_S) || !InstructionLabels(code[i + 13]).Contains(code[i + 2].operand) ||
                    !InstructionLabels(code[i + 3]).Contains(code[i + 17].operand))
                    continue;
                if (code.Skip(i).Take(18).Any(instruction => instruction.blocks.Count > 0)) return -1;
                // Every instruction after the first is removed, so no outside branch or switch may
                // target their labels; labels on the first instruction survive through
                // ReplaceLoop.
                HashSet<object> loopLabels = new HashSet<object>(code.Skip(i + 1).Take(17).SelectMany(instruction => InstructionLabels(instruction).Cast<object>()));
                for (int j = 0; j < code.Count; j++)
                {
                    if (j >= i && j < i + 18) continue;
                    if (code[j].operand != null && loopLabels.Contains(code[j].operand)) return -1;
                    if (code[j].operand is Array ids && ids.Cast<object>().Any(loopLabels.Contains)) return -1;
                }
                if (result >= 0) return -1;
                result = i;
            }
            return result;
        }

        private static bool IsStore(CodeInstruction code) { return Local(code, true) >= 0; }
        private static IList InstructionLabels(CodeInstruction code) { return (IList)Labels.GetValue(code); }
        private static bool IsBranch(CodeInstruction code, OpCode normal, OpCode shortCode) { return code.opcode == normal || code.opcode == shortCode; }

        /// <summary>
        /// Returns the local index of an ldloc, or of an stloc when store is set, in any of its
        /// encodings; other opcodes give -1.
        /// </summary>
        private static int Local(CodeInstruction code, bool store = false)
        {
            if (code.opcode == (store ? OpCodes.Stloc_0 : OpCodes.Ldloc_0)) return 0;
            if (code.opcode == (store ? OpCodes.Stloc_1 : OpCodes.Ldloc_1)) return 1;
            if (code.opcode == (store ? OpCodes.Stloc_2 : OpCodes.Ldloc_2)) return 2;
            if (code.opcode == (store ? OpCodes.Stloc_3 : OpCodes.Ldloc_3)) return 3;
            if (code.opcode != (store ? OpCodes.Stloc : OpCodes.Ldloc) && code.opcode != (store ? OpCodes.Stloc_S : OpCodes.Ldloc_S)) return -1;
            return code.operand is LocalBuilder local ? local.LocalIndex : code.operand is int index ? index : code.operand is byte shortIndex ? shortIndex : -1;
        }

        private static void ReplaceLoop(List<CodeInstruction> code, int start)
        {
            // Copying the first instruction keeps its labels and blocks, so jumps to the loop
            // start land on the replacement; only its opcode and operand change, to the package
            // load.
            CodeInstruction loadPackage = new CodeInstruction(code[start]);
            loadPackage.opcode = code[start + 3].opcode;
            loadPackage.operand = code[start + 3].operand;
            // Both loops use m_explored.Length as the count, which matches the original loop
            // condition.
            CodeInstruction[] replacement =
            {
                loadPackage,
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, code[start + 5].operand),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, Explored),
                new CodeInstruction(OpCodes.Callvirt, BitLength),
                new CodeInstruction(OpCodes.Call, BulkEntry)
            };
            code.RemoveRange(start, 18);
            code.InsertRange(start, replacement);
        }

        /// <summary>
        /// Falls back to per-bit package.Write, the same output as the original loop, when outside
        /// a scope, on bad arguments, or when the writer is a BinaryWriter subclass whose Write
        /// could behave differently.
        /// </summary>
        private static void WriteExplored(ZPackage package, BitArray explored, int count)
        {
            if (!_enabled || explored == null || count < 0 || explored.Length < count || Writer.GetValue(package) is not BinaryWriter writer || writer.GetType() != typeof(BinaryWriter))
            {
                for (int i = 0; i < count; i++) package.Write(explored[i]);
                return;
            }
            WriteBulk(writer, explored, count);
        }

        private static void WriteBulk(BinaryWriter writer, BitArray explored, int count)
        {
            // Rounds up to whole 32-bit words in long arithmetic, so a 100-bit array needs (100 +
            // 31) / 32 = 4 words.
            int wordCount = (int)((explored.Length + 31L) / 32L);
            // Per-thread buffers are reused, and the word buffer grows only when it is too small.
            if (_bits == null || _bits.Length < wordCount) _bits = new int[wordCount];
            if (_bytes == null) _bytes = new byte[65536];
            int[] words = _bits;
            byte[] buffer = _bytes;
            explored.CopyTo(words, 0);
            for (int offset = 0; offset < count; )
            {
                // Writes at most 65536 bytes per pass, so 150000 bits go out as 65536, 65536 and
                // 18928.
                int chunk = Math.Min(buffer.Length, count - offset);
                for (int i = 0; i < chunk; i++)
                {
                    int bit = offset + i;
                    // CopyTo places bit k in word k / 32 at position k % 32, so bit 37 reads
                    // (words[1] >> 5) & 1. Each bit is written as a byte 0 or 1, as
                    // BinaryWriter.Write(bool) would write it.
                    buffer[i] = (byte)((words[bit >> 5] >> (bit & 31)) & 1);
                }
                writer.Write(buffer, 0, chunk);
                offset += chunk;
            }
        }
    }
}
