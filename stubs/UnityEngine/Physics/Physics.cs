// Stand-in for UnityEngine.Physics (Unity physics): steps rigidbodies; queries find nothing (no collision geometry here).
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        private static double s_SimulatedTo;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // Each frame, before Update, runs one physics step for each FixedUpdate step the loop has just run (as Unity does after FixedUpdate).
        [ModuleInitializer]
        internal static void HookIntoLoop()
        {
            EngineLoop.BeforeUpdate += () =>
            {
                float step = Time.fixedDeltaTime;
                if (step <= 0f)
                {
                    return;
                }
                if (s_SimulatedTo > Time.s_FixedTime)
                {
                    s_SimulatedTo = Time.s_FixedTime;
                }
                while (s_SimulatedTo + step <= Time.s_FixedTime + 1e-6)
                {
                    s_SimulatedTo += step;
                    Simulate(step);
                }
            };
            EngineLoop.AfterReset += () =>
            {
                s_SimulatedTo = 0;
                lock (Rigidbody.All)
                {
                    Rigidbody.All.Clear();
                }
            };
        }

        // Advances every live, active rigidbody by one step (the frame loop calls this after FixedUpdate).
        public static void Simulate(float step)
        {
            Rigidbody[] bodies;
            lock (Rigidbody.All)
            {
                Rigidbody.All.RemoveAll(rb => rb == null);
                bodies = Rigidbody.All.ToArray();
            }
            foreach (Rigidbody body in bodies)
            {
                if (body != null && body.gameObject.activeInHierarchy)
                {
                    body.Step(step);
                }
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            return false;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default(RaycastHit);
            return false;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => 0;

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default(RaycastHit);
            return false;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            return false;
        }

    }
}
