/*
 * Serializes an object's state within a scene, identified by scene name, object path and optional
 * component type, into a variable-length little-endian payload, and reads it back. Strings are
 * UTF-8 with length prefixes: one byte for the scene, two bytes each for the path and component
 * type. A fixed 45-byte tail follows with position, rotation, velocity, delay and the active flag.
 * Validate runs before encoding and after decoding, and Decode also checks each length prefix
 * against the bytes that remain.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking;

/// <summary>
/// Mutable state container. Per Validate, Scene and Path must not be blank, and ComponentType may
/// be set only for Destroy.
/// </summary>
internal sealed class SceneObjectState
{
    public uint Sequence;
    public uint Revision;
    public uint OwnerId;
    public SceneObjectOperation Operation;
    public string Scene;
    public string Path;
    public string ComponentType;
    public byte ComponentIndex;
    public Vector3 Position;
    public Quaternion Rotation;
    public Vector3 Velocity;
    public float Delay;
    public bool Active;
}

internal static class SceneObjectStateCodec
{
    /// <summary>
    /// Limits are counted in UTF-8 bytes, not characters. MaxScene must also fit the one-byte scene
    /// length prefix.
    /// </summary>
    private const int MaxScene = 96;
    private const int MaxPath = 3072;
    private const int MaxComponentType = 256;

    public static byte[] Encode(SceneObjectState state)
    {
        Validate(state);
        // Validate has already run, so Scene and Path are not null here. A null ComponentType is
        // sent as an empty string.
        byte[] scene = Encoding.UTF8.GetBytes(state.Scene);
        byte[] path = Encoding.UTF8.GetBytes(state.Path);
        byte[] component = Encoding.UTF8.GetBytes(
            state.ComponentType ?? string.Empty);
        // Byte counts are checked after encoding, because multi-byte characters inflate length.
        // For example, 48 two-byte characters already reach MaxScene's 96.
        if (scene.Length > MaxScene || path.Length > MaxPath
            || component.Length > MaxComponentType)
        {
            throw new InvalidDataException(
                "Scene object identity exceeds limits.");
        }
        // The capacity is only an initial size; the stream grows if needed.
        using (var stream = new MemoryStream(
            4 + 4 + 4 + 1 + 1 + scene.Length + 2 + path.Length
            + 1 + 2 + component.Length + 48))
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(state.Sequence);
            writer.Write(state.Revision);
            writer.Write(state.OwnerId);
            writer.Write((byte)state.Operation);
            // These casts cannot truncate, because the limits above keep the scene under 256 bytes
            // and the others under 65536.
            writer.Write((byte)scene.Length);
            writer.Write(scene);
            writer.Write((ushort)path.Length);
            writer.Write(path);
            writer.Write(state.ComponentIndex);
            writer.Write((ushort)component.Length);
            writer.Write(component);
            writer.Write(state.Position.x);
            writer.Write(state.Position.y);
            writer.Write(state.Position.z);
            writer.Write(state.Rotation.x);
            writer.Write(state.Rotation.y);
            writer.Write(state.Rotation.z);
            writer.Write(state.Rotation.w);
            writer.Write(state.Velocity.x);
            writer.Write(state.Velocity.y);
            writer.Write(state.Velocity.z);
            writer.Write(state.Delay);
            writer.Write(state.Active);
            return stream.ToArray();
        }
    }

    public static SceneObjectState Decode(byte[] payload)
    {
        // 66 is the smallest valid payload: a 13-byte header, a one-byte scene with its length
        // byte, a one-byte path with its two-byte length, the index byte, an empty component's
        // two-byte length, and the 45-byte tail.
        if (payload == null || payload.Length < 66)
            throw new InvalidDataException(
                "Scene object state is truncated.");
        using (var stream = new MemoryStream(payload, false))
        using (var reader = new BinaryReader(stream))
        {
            var state = new SceneObjectState
            {
                Sequence = reader.ReadUInt32(),
                Revision = reader.ReadUInt32(),
                OwnerId = reader.ReadUInt32(),
                Operation = (SceneObjectOperation)reader.ReadByte()
            };
            byte sceneLength = reader.ReadByte();
            // The scene length is checked against the unread bytes before ReadBytes, so a false
            // prefix fails with this message rather than a short read.
            if (sceneLength == 0 || sceneLength > MaxScene
                || sceneLength > stream.Length - stream.Position)
            {
                throw new InvalidDataException(
                    "Invalid scene name length.");
            }
            state.Scene = ReadUtf8(reader.ReadBytes(sceneLength));
            ushort pathLength = reader.ReadUInt16();
            // The path must also leave 48 bytes after it: the index byte, the component length and
            // the 45-byte tail.
            if (pathLength == 0 || pathLength > MaxPath
                || pathLength > stream.Length - stream.Position - 48)
            {
                throw new InvalidDataException(
                    "Invalid scene path length.");
            }
            state.Path = ReadUtf8(reader.ReadBytes(pathLength));
            state.ComponentIndex = reader.ReadByte();
            ushort componentLength = reader.ReadUInt16();
            // The component type may be empty, but it must leave room for the 45-byte tail.
            if (componentLength > MaxComponentType
                || componentLength > stream.Length - stream.Position - 45)
            {
                throw new InvalidDataException(
                    "Invalid component type length.");
            }
            state.ComponentType = ReadUtf8(
                reader.ReadBytes(componentLength));
            state.Position = new Vector3(
                reader.ReadSingle(), reader.ReadSingle(),
                reader.ReadSingle());
            state.Rotation = new Quaternion(
                reader.ReadSingle(), reader.ReadSingle(),
                reader.ReadSingle(), reader.ReadSingle());
            state.Velocity = new Vector3(
                reader.ReadSingle(), reader.ReadSingle(),
                reader.ReadSingle());
            state.Delay = reader.ReadSingle();
            state.Active = reader.ReadBoolean();
            // Trailing bytes are rejected, so a payload is accepted only at its exact encoded
            // length.
            if (stream.Position != stream.Length)
                throw new InvalidDataException(
                    "Trailing scene object bytes.");
            // Decoded values get the same checks as in Encode.
            Validate(state);
            return state;
        }
    }

    /// <summary>
    /// The decoder is strict (throwOnInvalidBytes is true), so malformed UTF-8 raises
    /// InvalidDataException instead of decoding to replacement characters.
    /// </summary>
    private static string ReadUtf8(byte[] bytes)
    {
        try
        {
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException ex)
        {
            throw new InvalidDataException(
                "Invalid scene object UTF-8.", ex);
        }
    }

    /// <summary>
    /// Requires a nonzero sequence and a defined operation. Scene and path must not be blank, and a
    /// component type is allowed only with Destroy. Position, velocity and rotation must be finite,
    /// and rotation must have nonzero length. Position must lie within 100000 units, speed must be
    /// at most 10000, and delay must be 0–60. Revision, OwnerId, ComponentIndex and Active are not
    /// checked.
    /// </summary>
    private static void Validate(SceneObjectState state)
    {
        if (state == null || state.Sequence == 0
            || !Enum.IsDefined(
                typeof(SceneObjectOperation), state.Operation)
            || string.IsNullOrWhiteSpace(state.Scene)
            || string.IsNullOrWhiteSpace(state.Path)
            || (state.Operation != SceneObjectOperation.Destroy
                && !string.IsNullOrEmpty(state.ComponentType))
            || !Finite(state.Position)
            || !Finite(state.Velocity)
            || !Finite(state.Rotation)
            || state.Position.sqrMagnitude > 10000000000f
            || state.Velocity.sqrMagnitude > 100000000f
            || float.IsNaN(state.Delay)
            || float.IsInfinity(state.Delay)
            || state.Delay < 0f || state.Delay > 60f)
        {
            throw new InvalidDataException(
                "Invalid scene object state values.");
        }
    }

    private static bool Finite(Vector3 value)
    {
        return Finite(value.x) && Finite(value.y) && Finite(value.z);
    }

    /// <summary>
    /// Unlike the rocket codec's helper of the same name, this also requires a squared length above
    /// .00001, rejecting an all-zero rotation.
    /// </summary>
    private static bool Finite(Quaternion value)
    {
        return Finite(value.x) && Finite(value.y)
            && Finite(value.z) && Finite(value.w)
            && value.x * value.x + value.y * value.y
                + value.z * value.z + value.w * value.w > .00001f;
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
