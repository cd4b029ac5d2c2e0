/*
 * Serializes mechanism snapshots (MechanismState) and mechanism commands (MechanismRequest) into
 * bounded binary payloads and parses them back with strict checks. Both messages start with the
 * identity block written by Identity and read by ReadIdentity: a kind byte, a length-prefixed
 * scene, a length-prefixed hierarchy path and an index byte. States then carry a revision, initial
 * flag, action and flags, followed by a body whose fields depend on the kind; requests carry a
 * sequence number, action and argument. Encoders validate before writing, and decoders validate
 * after reading and refuse trailing bytes, so both directions enforce the same limits.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Which fields matter depends on Kind, as the per-kind branches of Encode show. Rotations
    /// start as identity so an unset rotation is a valid quaternion rather than all zeros, which
    /// Rotation would refuse.
    /// </summary>
    internal sealed class MechanismState
    {
        internal MechanismKind Kind; internal MechanismAction Action; internal string Scene; internal string Path;
        internal byte Index, Flags; internal uint Revision; internal int Point, BeforePoint, Argument;
        internal Vector3 Position, Original, From, Target; internal Quaternion Rotation = Quaternion.identity, TargetRotation = Quaternion.identity;
        internal float Speed, AudioPitch, Progress;
        internal bool Initial;
        /// <summary>
        /// A memberwise copy is enough: vectors and quaternions are structs and strings are
        /// immutable, so changing the copy leaves the original untouched.
        /// </summary>
        internal MechanismState Clone() { return (MechanismState)MemberwiseClone(); }
    }
    internal sealed class MechanismRequest
    {
        internal MechanismKind Kind;
        internal MechanismAction Action;
        internal string Scene;
        internal string Path;
        internal byte Index;
        internal uint Sequence;
        internal int Argument;
    }
    internal static class MechanismCodec
    {
        /// <summary>
        /// Upper bound for received payloads. The largest state, a Platform with a 128-byte scene
        /// and 3072-byte path, is 3206 identity bytes + 7 header bytes + 76 body bytes = 3289, so
        /// every encodable message fits.
        /// </summary>
        internal const int MaximumBytes = 4096;
        /// <summary>
        /// Throws on malformed text in both directions rather than substituting replacement
        /// characters; CanAddress relies on this by catching EncoderFallbackException.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        internal static byte[] Encode(MechanismState s)
        {
            // Validation comes first so nothing is written for a bad state; Identity then checks
            // the kind range and the address.
            ValidateState(s);
            using (MemoryStream m = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(m))
            {
                Identity(w, s.Kind, s.Scene, s.Path, s.Index);
                w.Write(s.Revision); w.Write(s.Initial); w.Write((byte)s.Action); w.Write(s.Flags);
                // Each body layout must match the reads in DecodeState field for field. Activator
                // and CampaignSwitch have no body, so their payload ends after the flags byte.
                switch (s.Kind)
                {
                    case MechanismKind.CampaignGate:
                        w.Write(s.Point); break;
                    case MechanismKind.Elevator:
                        Vector(w, s.Position); Rotation(w, s.Rotation); w.Write(s.Point); w.Write(s.Speed);
                        w.Write(s.Progress); w.Write(s.AudioPitch); break;
                    case MechanismKind.SecretCode:
                        w.Write(s.Point); w.Write(s.BeforePoint); w.Write(s.Argument); break;
                    case MechanismKind.Bookshelf:
                        Vector(w, s.Position); Rotation(w, s.Rotation); Rotation(w, s.TargetRotation); break;
                    case MechanismKind.Platform:
                        Vector(w, s.Position); Rotation(w, s.Rotation); Vector(w, s.Original); Vector(w, s.From);
                        Vector(w, s.Target); w.Write(s.Point); w.Write(s.Speed); w.Write(s.AudioPitch); break;
                }
                return m.ToArray();
            }
        }

        /// <summary>
        /// Order: size bounds, identity, common header, kind-specific body with its range checks, a
        /// full ValidateState pass, then a check that every byte was consumed.
        /// </summary>
        internal static MechanismState DecodeState(byte[] bytes)
        {
            CheckPayload(bytes);
            using (MemoryStream m = new MemoryStream(bytes, false))
            using (BinaryReader r = new BinaryReader(m))
            {
                MechanismState s = new MechanismState();
                ReadIdentity(r, out s.Kind, out s.Scene, out s.Path, out s.Index);
                s.Revision = r.ReadUInt32(); s.Initial = r.ReadBoolean();
                s.Action = (MechanismAction)r.ReadByte(); s.Flags = r.ReadByte();
                if (s.Revision == 0) throw new InvalidDataException("Mechanism revision is zero.");
                switch (s.Kind)
                {
                    case MechanismKind.Elevator:
                        s.Position = Vector(r); s.Rotation = Rotation(r); s.Point = r.ReadInt32(); s.Speed = r.ReadSingle();
                        s.Progress = r.ReadSingle(); s.AudioPitch = r.ReadSingle();
                        // Speed and progress are limited to ±10000, audio pitch to ±100 and Point
                        // to 0..65535; ValidateState repeats these limits.
                        if (s.Flags > 0x0F || s.Action != MechanismAction.Snapshot || s.Point < 0 || s.Point > ushort.MaxValue ||
                            !Finite(s.Speed) || Math.Abs(s.Speed) > 10000f || !Finite(s.Progress) ||
                            Math.Abs(s.Progress) > 10000f || !Finite(s.AudioPitch) || Math.Abs(s.AudioPitch) > 100f)
                            throw new InvalidDataException("Invalid elevator state.");
                        break;
                    case MechanismKind.Activator:
                        if (s.Flags > 7 || (s.Action != MechanismAction.Snapshot && s.Action != MechanismAction.Activate &&
                            s.Action != MechanismAction.Deactivate)) throw new InvalidDataException("Invalid activator state.");
                        break;
                    case MechanismKind.CampaignSwitch:
                        if (s.Flags > 1 || s.Action != MechanismAction.Snapshot) throw new InvalidDataException("Invalid campaign switch state.");
                        break;
                    case MechanismKind.CampaignGate:
                        // Only the point is read; the gate's range checks happen in the
                        // ValidateState call below.
                        s.Point = r.ReadInt32();
                        break;
                    case MechanismKind.SecretCode:
                        s.Point = r.ReadInt32(); s.BeforePoint = r.ReadInt32(); s.Argument = r.ReadInt32();
                        if (s.Flags > 1 || s.Point < 0 || s.Point > ushort.MaxValue || s.BeforePoint < 0 ||
                            s.BeforePoint > ushort.MaxValue || s.Argument < 0 || s.Argument > ushort.MaxValue ||
                            (s.Action != MechanismAction.Snapshot && s.Action != MechanismAction.Input && s.Action != MechanismAction.Reset))
                            throw new InvalidDataException("Invalid code state.");
                        break;
                    case MechanismKind.Bookshelf:
                        s.Position = Vector(r); s.Rotation = Rotation(r); s.TargetRotation = Rotation(r);
                        if (s.Flags > 31 || s.Action != MechanismAction.Snapshot) throw new InvalidDataException("Invalid bookshelf state.");
                        break;
                    case MechanismKind.Platform:
                        s.Position = Vector(r); s.Rotation = Rotation(r); s.Original = Vector(r);
                        s.From = Vector(r); s.Target = Vector(r); s.Point = r.ReadInt32();
                        s.Speed = r.ReadSingle(); s.AudioPitch = r.ReadSingle();
                        // Platform is the only kind whose Point may be -1; the other kinds that
                        // carry a Point require it to be non-negative.
                        if (s.Flags > 63 || s.Action != MechanismAction.Snapshot || s.Point < -1 || s.Point > ushort.MaxValue ||
                            !Finite(s.Speed) || Math.Abs(s.Speed) > 10000f || !Finite(s.AudioPitch) || Math.Abs(s.AudioPitch) > 100f)
                            throw new InvalidDataException("Invalid platform state.");
                        break;
                }
                // Applies the shared rules again, which also covers CampaignGate, whose case above
                // checks nothing itself.
                ValidateState(s);
                // Each kind has a fixed body length, so any leftover byte means the payload does
                // not match its declared kind.
                if (m.Position != m.Length) throw new InvalidDataException("Trailing mechanism data.");
                return s;
            }
        }

        /// <summary>
        /// Layout is the identity block, a 4-byte sequence, an action byte and a 4-byte argument;
        /// with one-byte strings that is 8 + 9 = 17 bytes.
        /// </summary>
        internal static byte[] Encode(MechanismRequest q)
        {
            ValidateRequest(q);
            using (MemoryStream m = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(m))
            {
                Identity(w, q.Kind, q.Scene, q.Path, q.Index);
                w.Write(q.Sequence); w.Write((byte)q.Action); w.Write(q.Argument);
                return m.ToArray();
            }
        }

        internal static MechanismRequest DecodeRequest(byte[] bytes)
        {
            CheckPayload(bytes);
            using (MemoryStream m = new MemoryStream(bytes, false))
            using (BinaryReader r = new BinaryReader(m))
            {
                MechanismRequest q = new MechanismRequest();
                ReadIdentity(r, out q.Kind, out q.Scene, out q.Path, out q.Index);
                q.Sequence = r.ReadUInt32(); q.Action = (MechanismAction)r.ReadByte(); q.Argument = r.ReadInt32();
                ValidateRequest(q);
                if (m.Position != m.Length) throw new InvalidDataException("Trailing mechanism command data.");
                return q;
            }
        }

        /// <summary>
        /// Lists every accepted kind and action pair with its argument range; any other pair,
        /// including every request for CampaignSwitch or CampaignGate, is refused. A SecretCode
        /// Input needs 1..65535 while Reset needs 0, and Elevator and Platform move or teleport
        /// take 0..65535. A zero sequence is always invalid, and a null request throws
        /// ArgumentNullException rather than InvalidDataException.
        /// </summary>
        private static void ValidateRequest(MechanismRequest q)
        {
            if (q == null) throw new ArgumentNullException(nameof(q));
            bool valid = (q.Kind == MechanismKind.Activator &&
                (q.Action == MechanismAction.Activate || q.Action == MechanismAction.Deactivate) && q.Argument == 0) ||
                (q.Kind == MechanismKind.SecretCode && ((q.Action == MechanismAction.Input && q.Argument > 0 && q.Argument <= ushort.MaxValue) ||
                (q.Action == MechanismAction.Reset && q.Argument == 0))) ||
                (q.Kind == MechanismKind.Bookshelf && q.Action == MechanismAction.Spin && q.Argument == 0) ||
                (q.Kind == MechanismKind.Elevator && (q.Action == MechanismAction.ElevatorMove || q.Action == MechanismAction.ElevatorTeleport) &&
                q.Argument >= 0 && q.Argument < 65536) ||
                (q.Kind == MechanismKind.Platform && (((q.Action == MechanismAction.PlatformStart || q.Action == MechanismAction.PlatformStop ||
                q.Action == MechanismAction.PlatformSkip) && q.Argument == 0) || ((q.Action == MechanismAction.PlatformTeleport ||
                q.Action == MechanismAction.PlatformMove) && q.Argument >= 0 && q.Argument < 65536)));
            if (!valid || q.Sequence == 0) throw new InvalidDataException("Invalid mechanism command.");
        }

        /// <summary>
        /// Shared by encoder and decoder. The flags cap differs by kind, from 1 for CampaignSwitch,
        /// CampaignGate and SecretCode up to 63 for Platform; a null state fails with the revision
        /// message and any Kind without a case is rejected.
        /// </summary>
        private static void ValidateState(MechanismState s)
        {
            if (s == null || s.Revision == 0) throw new InvalidDataException("Invalid mechanism state revision.");
            switch (s.Kind)
            {
                case MechanismKind.Activator:
                    if (s.Flags > 7 || (s.Action != MechanismAction.Snapshot && s.Action != MechanismAction.Activate && s.Action != MechanismAction.Deactivate))
                        throw new InvalidDataException("Invalid activator state.");
                    break;
                case MechanismKind.CampaignSwitch:
                    if (s.Flags > 1 || s.Action != MechanismAction.Snapshot) throw new InvalidDataException("Invalid campaign switch state.");
                    break;
                case MechanismKind.CampaignGate:
                    if (s.Flags > 1 || s.Point < 0 || s.Action != MechanismAction.Snapshot) throw new InvalidDataException("Invalid campaign gate mask.");
                    break;
                case MechanismKind.SecretCode:
                    if (s.Flags > 1 || s.Point < 0 || s.Point > ushort.MaxValue ||
                        s.BeforePoint < 0 || s.BeforePoint > ushort.MaxValue || s.Argument < 0 || s.Argument > ushort.MaxValue ||
                        (s.Action != MechanismAction.Snapshot && s.Action != MechanismAction.Input && s.Action != MechanismAction.Reset))
                        throw new InvalidDataException("Invalid code state.");
                    break;
                case MechanismKind.Bookshelf:
                    if (s.Flags > 31 || s.Action != MechanismAction.Snapshot) throw new InvalidDataException("Invalid bookshelf state.");
                    break;
                case MechanismKind.Platform:
                    if (s.Flags > 63 || s.Action != MechanismAction.Snapshot || s.Point < -1 ||
                        s.Point > ushort.MaxValue || !Finite(s.Speed) || Math.Abs(s.Speed) > 10000f || !Finite(s.AudioPitch) || Math.Abs(s.AudioPitch) > 100f)
                        throw new InvalidDataException("Invalid platform state.");
                    break;
                case MechanismKind.Elevator:
                    if (s.Flags > 15 || s.Action != MechanismAction.Snapshot || s.Point < 0 || s.Point > ushort.MaxValue ||
                        !Finite(s.Speed) || Math.Abs(s.Speed) > 10000f || !Finite(s.Progress) || Math.Abs(s.Progress) > 10000f ||
                        !Finite(s.AudioPitch) || Math.Abs(s.AudioPitch) > 100f)
                        throw new InvalidDataException("Invalid elevator state.");
                    break;
                default:
                    throw new InvalidDataException("Unknown mechanism state.");
            }
        }

        /// <summary>
        /// Kind bytes outside 1..7 are refused, and the identity is checked before anything is
        /// written.
        /// </summary>
        private static void Identity(BinaryWriter w, MechanismKind kind, string scene, string path, byte index)
        {
            if ((byte)kind < 1 || (byte)kind > 7) throw new InvalidDataException("Unknown mechanism kind.");
            ValidateIdentity(scene, path);
            w.Write((byte)kind); String(w, scene, 128); String(w, path, 3072); w.Write(index);
        }

        /// <summary>
        /// String lengths are bounded while reading; the kind range and path segments are checked
        /// afterwards, so callers only get identities that Identity would also accept.
        /// </summary>
        private static void ReadIdentity(BinaryReader r, out MechanismKind kind, out string scene, out string path, out byte index)
        {
            kind = (MechanismKind)r.ReadByte(); scene = String(r, 128); path = String(r, 3072); index = r.ReadByte();
            if ((byte)kind < 1 || (byte)kind > 7) throw new InvalidDataException("Unknown mechanism kind.");
            ValidateIdentity(scene, path);
        }

        /// <summary>
        /// Lets callers test an address without exceptions; EncoderFallbackException comes from
        /// GetByteCount on text with unpaired surrogates under the strict encoding.
        /// </summary>
        internal static bool CanAddress(string scene, string path)
        {
            try
            {
                ValidateIdentity(scene, path);
                return true;
            }
            catch (InvalidDataException) { return false; }
            catch (EncoderFallbackException) { return false; }
        }

        /// <summary>
        /// Scene may not be blank or contain control characters, while path only has to be
        /// non-empty; both limits count UTF-8 bytes, not characters. Splitting with
        /// StringSplitOptions.None keeps empty segments, so a leading, trailing or doubled '/'
        /// hands an empty segment to TryDecodeSegment, and every segment must decode.
        /// </summary>
        private static void ValidateIdentity(string scene, string path)
        {
            if (string.IsNullOrWhiteSpace(scene) || string.IsNullOrEmpty(path)) throw new InvalidDataException("Empty mechanism identity.");
            if (Utf8.GetByteCount(scene) > 128 || Utf8.GetByteCount(path) > 3072) throw new InvalidDataException("Mechanism identity limit.");
            for (int i = 0; i < scene.Length; i++)
                if (char.IsControl(scene[i])) throw new InvalidDataException("Invalid mechanism scene.");
            foreach (string segment in path.Split('/', StringSplitOptions.None))
            {
                string name; int ordinal;
                if (!StableHierarchyPath.TryDecodeSegment(segment, out name, out ordinal)) throw new InvalidDataException("Invalid mechanism path.");
            }
        }

        /// <summary>
        /// A cheap size gate before parsing; 12 is below the smallest real message (15 bytes for a
        /// state, 17 for a request), so the field checks still decide short payloads.
        /// </summary>
        private static void CheckPayload(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 12 || bytes.Length > MaximumBytes) throw new InvalidDataException("Invalid mechanism payload size.");
        }

        /// <summary>
        /// Writes a 2-byte length then the bytes; empty text, with null treated as empty, is
        /// refused because the reader requires at least one byte.
        /// </summary>
        private static void String(BinaryWriter w, string text, int max)
        {
            byte[] b = Utf8.GetBytes(text ?? "");
            if (b.Length == 0 || b.Length > max) throw new InvalidDataException("Mechanism string limit.");
            w.Write((ushort)b.Length); w.Write(b);
        }

        private static string String(BinaryReader r, int max)
        {
            // Checking the length against the bytes left stops ReadBytes from returning fewer
            // bytes than declared.
            int n = r.ReadUInt16(); if (n < 1 || n > max || n > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("Mechanism string size.");
            return Utf8.GetString(r.ReadBytes(n));
        }

        private static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }
        /// <summary>
        /// Components must be finite and the squared length at most 1e10, i.e. no more than 100000
        /// units from the origin.
        /// </summary>
        private static void Vector(BinaryWriter w, Vector3 v) { if (!Finite(v.x) || !Finite(v.y) || !Finite(v.z) || v.sqrMagnitude > 10000000000f) throw new InvalidDataException("Invalid mechanism position."); w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        private static Vector3 Vector(BinaryReader r) { Vector3 v = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); if (!Finite(v.x) || !Finite(v.y) || !Finite(v.z) || v.sqrMagnitude > 10000000000f) throw new InvalidDataException("Invalid mechanism position."); return v; }
        /// <summary>
        /// The squared norm must lie in 0.5..1.5, so rotations need not be exactly unit length, but
        /// an all-zero quaternion fails; identity has norm 1 and passes.
        /// </summary>
        private static void Rotation(BinaryWriter w, Quaternion q) { float m = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w; if (!Finite(m) || m < 0.5f || m > 1.5f) throw new InvalidDataException("Invalid mechanism rotation."); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        private static Quaternion Rotation(BinaryReader r) { Quaternion q = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); float m = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w; if (!Finite(m) || m < 0.5f || m > 1.5f) throw new InvalidDataException("Invalid mechanism rotation."); return q; }
    }
}
