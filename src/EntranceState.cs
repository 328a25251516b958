/*
 * Value type carrying one placement result, plus its epoch, seed and level, through Netcode
 * buffers. Write and Read handle the fields in the same fixed order, so adding or reordering a
 * field means changing both methods and Size. Valid reports whether a state is initialized, finite
 * and within plausible ranges.
 */
using Unity.Netcode;
using UnityEngine;

namespace AnotherEntrance
{
    internal struct EntranceState
    {
        /// <summary>
        /// Equals the bytes emitted by Write: 8 + 4 + 4 + 1 + 3×12 + 4×4 = 69.
        /// </summary>
        internal const int Size = 69;
        internal ulong Epoch;
        internal int Seed;
        internal int Level;
        internal bool Exists;
        internal Vector3 OutsideHatch;
        internal Vector3 OutsideFeet;
        internal float OutsideYaw;
        internal Vector3 InsideFeet;
        internal float InsideYaw;
        internal float Ceiling;
        internal float HoldTime;

        internal void Write(FastBufferWriter writer)
        {
            writer.WriteValueSafe(in Epoch);
            writer.WriteValueSafe(in Seed);
            writer.WriteValueSafe(in Level);
            writer.WriteValueSafe(in Exists);
            writer.WriteValueSafe(in OutsideHatch);
            writer.WriteValueSafe(in OutsideFeet);
            writer.WriteValueSafe(in OutsideYaw);
            writer.WriteValueSafe(in InsideFeet);
            writer.WriteValueSafe(in InsideYaw);
            writer.WriteValueSafe(in Ceiling);
            writer.WriteValueSafe(in HoldTime);
        }

        internal static EntranceState Read(FastBufferReader reader)
        {
            EntranceState value = default(EntranceState);
            reader.ReadValueSafe(out value.Epoch);
            reader.ReadValueSafe(out value.Seed);
            reader.ReadValueSafe(out value.Level);
            reader.ReadValueSafe(out value.Exists);
            reader.ReadValueSafe(out value.OutsideHatch);
            reader.ReadValueSafe(out value.OutsideFeet);
            reader.ReadValueSafe(out value.OutsideYaw);
            reader.ReadValueSafe(out value.InsideFeet);
            reader.ReadValueSafe(out value.InsideYaw);
            reader.ReadValueSafe(out value.Ceiling);
            reader.ReadValueSafe(out value.HoldTime);
            return value;
        }

        /// <summary>
        /// Epoch 0 counts as unset, and HoldTime must lie in 0.5–5. When Exists is true, the
        /// ceiling must stand 2.5–10 above InsideFeet and the hatch must lie under 5 units from
        /// OutsideFeet. Placement's own limits (2.6–9.3 above floor, with feet 0.04 higher) give
        /// 2.56–9.26, which falls inside this range. When Exists is false, these geometry checks
        /// are skipped.
        /// </summary>
        internal bool Valid
        {
            get
            {
                if (Epoch == 0 || !Finite(OutsideHatch) || !Finite(OutsideFeet) || !Finite(InsideFeet) || !Finite(OutsideYaw) || !Finite(InsideYaw) || !Finite(Ceiling) || !Finite(HoldTime) || HoldTime < 0.5f || HoldTime > 5f)
                {
                    return false;
                }
                return !Exists || (Ceiling - InsideFeet.y >= 2.5f && Ceiling - InsideFeet.y <= 10f && (OutsideHatch - OutsideFeet).sqrMagnitude < 25f);
            }
        }

        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
