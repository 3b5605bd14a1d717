// Stand-in for UnityEngine.Rect (Unity engine): a 2D rectangle (x, y, width, height) with Unity's derived edges; serialized as {x,y,width,height}.
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace UnityEngine
{
    [Serializable]
    public partial struct Rect : IEquatable<Rect>
    {
        [SerializeField, JsonProperty("x")] private float m_XMin;
        [SerializeField, JsonProperty("y")] private float m_YMin;
        [SerializeField, JsonProperty("width")] private float m_Width;
        [SerializeField, JsonProperty("height")] private float m_Height;

        public Rect(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }

        [JsonIgnore] public float x { get => m_XMin; set => m_XMin = value; }
        [JsonIgnore] public float y { get => m_YMin; set => m_YMin = value; }
        [JsonIgnore] public float width { get => m_Width; set => m_Width = value; }
        [JsonIgnore] public float height { get => m_Height; set => m_Height = value; }

        [JsonIgnore]
        public Vector2 size
        {
            get => new Vector2(width, height);
            set { width = value.x; height = value.y; }
        }

        [JsonIgnore]
        public Vector2 center
        {
            get => new Vector2(x + width / 2f, y + height / 2f);
            set { x = value.x - width / 2f; y = value.y - height / 2f; }
        }

        [JsonIgnore]
        public Vector2 min
        {
            get => new Vector2(xMin, yMin);
            set { xMin = value.x; yMin = value.y; }
        }

        [JsonIgnore]
        public float xMin
        {
            get => x;
            set { float oldMax = xMax; x = value; width = oldMax - x; }
        }

        [JsonIgnore]
        public float yMin
        {
            get => y;
            set { float oldMax = yMax; y = value; height = oldMax - y; }
        }

        [JsonIgnore]
        public float xMax
        {
            get => x + width;
            set => width = value - x;
        }

        [JsonIgnore]
        public float yMax
        {
            get => y + height;
            set => height = value - y;
        }

        public bool Contains(Vector2 point)
        {
            return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        }

        public static Vector2 PointToNormalized(Rect rectangle, Vector2 point)
        {
            return new Vector2(
                Mathf.InverseLerp(rectangle.x, rectangle.xMax, point.x),
                Mathf.InverseLerp(rectangle.y, rectangle.yMax, point.y));
        }

        public static bool operator ==(Rect lhs, Rect rhs) => lhs.x == rhs.x && lhs.y == rhs.y && lhs.width == rhs.width && lhs.height == rhs.height;
        public static bool operator !=(Rect lhs, Rect rhs) => !(lhs == rhs);

        /// <summary>
        /// This uses ==, so a Rect that holds NaN is never Equal to itself here. Unity's
        /// Rect.Equals compares each field with float.Equals, which counts NaN as equal to NaN.
        /// </summary>
        public bool Equals(Rect other) => this == other;
        public override bool Equals(object other) => other is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(x:" + x.ToString("F2", c) + ", y:" + y.ToString("F2", c) + ", width:" + width.ToString("F2", c) + ", height:" + height.ToString("F2", c) + ")";
        }
    }
}
