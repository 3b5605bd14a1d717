// Stand-in for UnityEngine.Physics (Unity physics): steps rigidbodies and reports overlapping colliders (as spheres) to OnCollision*/OnTrigger*;
// rays and sphere casts meet the same spheres.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        private static double s_SimulatedTo;

        /// <summary>
        /// Gravity is read-only here, unlike Unity's settable Physics.gravity.
        /// </summary>
        public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);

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
                s_Contacts.Clear();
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
            ReportContacts();
        }

        private static readonly HashSet<(Collider, Collider)> s_Contacts = new HashSet<(Collider, Collider)>();

        // Colliders of the bodies (each taken as the sphere around its shape) that overlap get Enter, then Stay each step, and
        // Exit when apart; a pair with a trigger gets the OnTrigger* messages (with the other collider), else OnCollision*.
        private static void ReportContacts()
        {
            var colliders = new List<Collider>();
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                // Only colliders attached to a rigidbody take part in contacts. A body touching a
                // static collider therefore gets no OnCollision* or OnTrigger* call here, although
                // Unity reports such contacts. The layer collision matrix is not consulted either.
                if (collider.enabled && collider.attachedRigidbody != null)
                {
                    colliders.Add(collider);
                }
            }
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; i++)
            {
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    if (a.attachedRigidbody != b.attachedRigidbody && Vector3.Distance(Center(a), Center(b)) < Radius(a) + Radius(b))
                    {
                        now.Add((a, b));
                    }
                }
            }
            foreach (var pair in now)
            {
                Send(pair, s_Contacts.Contains(pair) ? "Stay" : "Enter");
            }
            foreach (var pair in s_Contacts)
            {
                if (!now.Contains(pair) && pair.Item1 != null && pair.Item2 != null)
                {
                    Send(pair, "Exit");
                }
            }
            s_Contacts.Clear();
            s_Contacts.UnionWith(now);
        }

        private static Vector3 Center(Collider c) => c switch
        {
            SphereCollider s => c.transform.TransformPoint(s.center),
            BoxCollider b => c.transform.TransformPoint(b.center),
            _ => c.transform.position,
        };

        private static float Radius(Collider c)
        {
            Vector3 scale = c.transform.lossyScale;
            float largest = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            return c switch
            {
                SphereCollider s => s.radius * largest,
                BoxCollider b => Vector3.Scale(b.size, scale).magnitude * 0.5f,
                _ => 0f,
            };
        }

        private static void Send((Collider a, Collider b) pair, string phase)
        {
            bool trigger = pair.a.isTrigger || pair.b.isTrigger;
            Message(pair.a, pair.b, phase, trigger);
            Message(pair.b, pair.a, phase, trigger);
        }

        private static void Message(Collider self, Collider other, string phase, bool trigger)
        {
            object argument = trigger ? other : new Collision { collider = other, rigidbody = other.attachedRigidbody };
            foreach (MonoBehaviour behaviour in self.GetComponents<MonoBehaviour>())
            {
                for (System.Type t = behaviour.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    // The lookup asks for exactly one parameter of the argument's type. A
                    // parameterless OnCollisionEnter() or OnTriggerEnter(), which Unity also
                    // calls, is never found by this stub.
                    MethodInfo m = t.GetMethod((trigger ? "OnTrigger" : "OnCollision") + phase, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, new[] { argument.GetType() }, null);
                    if (m != null)
                    {
                        try
                        {
                            m.Invoke(behaviour, new[] { argument });
                        }
                        catch (TargetInvocationException e)
                        {
                            Debug.LogException(e.InnerException ?? e, behaviour);
                        }
                        break;
                    }
                }
            }
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            List<RaycastHit> hits = Cast(origin, 0f, direction, maxDistance, layerMask, true);
            int count = Mathf.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers) =>
            First(Cast(start, 0f, end - start, Vector3.Distance(start, end), layerMask, true), out hitInfo);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction != QueryTriggerInteraction.Ignore), out hitInfo);

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        // The enabled colliders on the mask's layers that a sphere of that radius (0: a ray) meets moving from origin along
        // direction up to maxDistance, nearest first; each collider is the sphere around its shape, and one the cast starts
        // in is not met (as in Unity).
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, bool triggers)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!collider.enabled || (collider.isTrigger && !triggers) || (layerMask & (1 << collider.gameObject.layer)) == 0)
                {
                    continue;
                }
                Vector3 center = Center(collider);
                float reach = Radius(collider) + radius;
                Vector3 toCenter = center - origin;
                float along = Vector3.Dot(toCenter, dir);
                float aside = toCenter.sqrMagnitude - along * along;
                if (toCenter.sqrMagnitude <= reach * reach || along <= 0f || aside > reach * reach)
                {
                    continue;
                }
                float distance = along - Mathf.Sqrt(reach * reach - aside);
                if (distance <= maxDistance)
                {
                    Vector3 normal = (origin + dir * distance - center).normalized;
                    hits.Add(new RaycastHit { point = origin + dir * distance - normal * radius, normal = normal, distance = distance, collider = collider });
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }
}
