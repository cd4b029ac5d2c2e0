// Stand-in for the game (Assembly-CSharp): the game's own namespaces (Sandbox, Train, ULTRAKILL.*); plain members the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Train;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Sandbox
{
    public class SandboxProp : MonoBehaviour
    {
    }
}

namespace Train
{
    public class Tram : MonoBehaviour
    {
        public float computedSpeed;
        public TramControl controller;
        public TramPath currentPath;
        public TrainTrackPoint currentPoint;
        public GameObject deathZones;
        public bool poweredOn;
        public Rigidbody rb;
        public float speed;
        public float zapAmount;

        public void ShutDown()
        {
        }

        public void TurnOn()
        {
        }

        public void UpdateWorldPosition()
        {
        }

        public void UpdateWorldRotation()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
        }
    }
}

namespace ULTRAKILL.Cheats
{
    public class Flight : ICheat
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
        }
    }

    public class HideUI
    {
        public static bool Active;
    }

    public class Invincibility : ICheat
    {
    }

    public class Noclip : ICheat
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 UpdateTick()
        {
            return Vector3.zero;
        }
    }
}

namespace ULTRAKILL.Enemy
{
    public interface ITarget
    {
        TargetType Type { get; }

        void SetData(ref TargetData data);
    }

    public struct TargetData
    {
        public Vector3 headPosition;
        public Vector3 position;
        public Vector3 realHeadPosition;
        public Vector3 realPosition;
        public Quaternion rotation;
        public Vector3 velocity;
    }

    public enum TargetType
    {
        Invalid = 0,
        Nothing = 1,
        Player = 2,
    }

    public class TargetHandle
    {
        public ITarget target;
    }
}

namespace ULTRAKILL.Portal
{
    public class Geometry
    {

        public class PlaneShape
        {
            public bool IsValid;
            public float height;
            public float width;
        }
    }

    public class Portal : MonoBehaviour
    {
        public Transform entry;
        public PortalTravelFlags entryTravelFlags;
        public Transform exit;
        public PortalTravelFlags exitTravelFlags;
        public bool mirror;
        public object shape;
    }

    public class PortalAwareParticleSystem : MonoBehaviour
    {
    }

    public class PortalAwareRenderer : MonoBehaviour
    {
    }

    public class PortalAwareRendererIgnore : MonoBehaviour
    {
    }

    public class PortalAwareRendererTarget : MonoBehaviour
    {
    }

    public class PortalHandle
    {
        public int side;
    }

    public class PortalManagerV2 : MonoSingleton<PortalManagerV2>
    {
        public PortalScene Scene;
        public TargetTracker TargetTracker;
    }

    public class PortalTravelDetails
    {
        public bool blocked;
        public PortalHandle enterHandle;
        public List<PortalHandle> portalSequence;
    }

    public enum PortalTravelFlags
    {
        Allow = 0,
    }

    public enum PortalTravellerType
    {
        ForceAccurate = 0,
        Player = 1,
    }

    public class PortalScene
    {
        public Portal GetPortalObject(PortalHandle handle)
        {
            return default;
        }
    }

    public class TargetTracker
    {
        public void RegisterTarget(ULTRAKILL.Enemy.ITarget target, CancellationToken token)
        {
        }
    }
}
