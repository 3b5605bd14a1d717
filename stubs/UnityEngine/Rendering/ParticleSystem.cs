// Stand-in for UnityEngine.ParticleSystem (Unity particles): no particles; keeps play state and the module values.
namespace UnityEngine
{
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public partial class ParticleSystem : Component
    {
        [SerializeField] private MinMaxCurve _startSize = 1f;
        [SerializeField] private MinMaxCurve _startSpeed = 5f;
        [SerializeField] private MinMaxCurve _startLifetime = 5f;
        [SerializeField] private MinMaxGradient _startColor = Color.white;
        [SerializeField] private float _simulationSpeed = 1f;
        [SerializeField] private ParticleSystemScalingMode _scalingMode = ParticleSystemScalingMode.Local;
        [SerializeField] private bool _loop = true;
        [SerializeField] private float _duration = 5f;
        [SerializeField] private bool _emissionEnabled = true;
        [SerializeField] private MinMaxCurve _rateOverTime = 10f;
        private bool _playing;
        private bool _paused;
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            _playing = true;
            _paused = false;
            ForChildren(withChildren, ps => ps.Play(false));
        }

        public void Stop() => Stop(true);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>
        /// Here stopBehavior is only passed on to the child systems; with StopEmittingAndClear
        /// Unity also removes the live particles at once, and with StopEmitting it lets them
        /// finish.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            _playing = false;
            _paused = false;
            ForChildren(withChildren, ps => ps.Stop(false, stopBehavior));
        }

        private void ForChildren(bool withChildren, System.Action<ParticleSystem> action)
        {
            if (!withChildren)
            {
                return;
            }
            foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!ReferenceEquals(child, this))
                {
                    action(child);
                }
            }
        }

        // Like Unity's, the modules are views onto their particle system: setting a copy's member changes the system.
        public partial struct MainModule
        {
            private readonly ParticleSystem _ps;

            internal MainModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public float simulationSpeed { get => _ps._simulationSpeed; set => _ps._simulationSpeed = value; }
            public ParticleSystemScalingMode scalingMode { get => _ps._scalingMode; set => _ps._scalingMode = value; }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem _ps;

            internal EmissionModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
        }

        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constant;
                constantMax = constant;
                curveMultiplier = 1f;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
