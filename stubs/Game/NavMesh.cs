// Stand-in for the Unity engine's navigation (namespace UnityEngine.AI): the NavMesh is a few flat
// rectangles that the host lays out, and an agent walks straight at its destination while the way
// stays on them.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // How near a point must be to the NavMesh to stand on it.
        const float onMesh = 0.05f;
        internal static readonly List<(Vector3 min, Vector3 max)> areas = new List<(Vector3 min, Vector3 max)>();

        /// <summary>Host side: adds a walkable rectangle between two corners, at the first one's height.</summary>
        public static void AddArea(Vector3 min, Vector3 max) => areas.Add((min, max));

        /// <summary>The nearest point on the NavMesh within maxDistance. There is one area type.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit();
            bool found = false;
            foreach (var a in areas)
            {
                var p = new Vector3(Clamp(sourcePosition.x, a.min.x, a.max.x), a.min.y, Clamp(sourcePosition.z, a.min.z, a.max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance)
                {
                    maxDistance = d;
                    hit.position = p;
                    found = true;
                }
            }
            return found;
        }

        static float Clamp(float v, float min, float max) => Math.Min(Math.Max(v, min), max);

        internal static bool IsOn(Vector3 p)
        {
            NavMeshHit hit;
            return SamplePosition(p, out hit, onMesh, AllAreas);
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public int areaMask = NavMesh.AllAreas;
        public bool autoTraverseOffMeshLink, autoRepath, isStopped;
        public bool updatePosition = true, updateRotation = true;
        public float acceleration = 8f, angularSpeed = 120f, speed = 3.5f, stoppingDistance;
        public float height = 2f, radius = 0.5f;

        public Vector3 velocity { get; private set; }
        public Vector3 destination { get; private set; }
        public bool hasPath { get; private set; }

        public bool isOnNavMesh => enabled && NavMesh.IsOn(transform.position);

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            return hasPath = true;
        }

        /// <summary>Moves the agent at once, and only onto the NavMesh.</summary>
        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.IsOn(newPosition)) return false;
            transform.position = newPosition;
            hasPath = false;
            velocity = Vector3.zero;
            return true;
        }

        // One frame's walk at speed until within stoppingDistance; it halts where the next step leaves
        // the NavMesh.
        internal void Move(float deltaTime)
        {
            velocity = Vector3.zero;
            if (isStopped || !hasPath || !isOnNavMesh) return;
            var to = destination - transform.position;
            float left = to.magnitude - stoppingDistance;
            if (left <= 0f) return;
            var next = transform.position + to * (Math.Min(speed * deltaTime, left) / to.magnitude);
            if (!NavMesh.IsOn(next)) return;
            velocity = (next - transform.position) * (1f / deltaTime);
            transform.position = next;
        }
    }
}
