/*
 * Draws a flat ring on the ground or water surface under this object. The ring stays invisible for
 * Delay seconds, then its alpha falls linearly to zero over Lifetime seconds. Start builds the
 * ring once with Surface, and Update ages it every frame.
 */
using UnityEngine;

namespace StaffWhirls
{
    /// <summary>Runtime telegraph ring: appears once its delay expires, then fades out over its lifetime.</summary>
    public sealed class GroundRing : MonoBehaviour
    {
        public Material Material;
        public Color Color;
        public float Delay;
        public float Lifetime;
        private LineRenderer _line; private float _age;
        /// <summary>
        /// Casts a ray down from 2 units above, up to 10 units, ignoring triggers. On a miss it
        /// uses the zone ground height when one exists, else the original y. The higher of that and
        /// the water level wins, so rings float on water.
        /// </summary>
        public static Vector3 Surface(Vector3 position)
        {
            float y = position.y; int m = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            if (Physics.Raycast(position + Vector3.up * 2f, Vector3.down, out RaycastHit h, 10f, m, QueryTriggerInteraction.Ignore)) y = h.point.y;
            else if (ZoneSystem.instance != null) y = ZoneSystem.instance.GetGroundHeight(position);
            float water = Floating.GetLiquidLevel(position, 1f, LiquidType.Water); return new Vector3(position.x, Mathf.Max(y, water), position.z);
        }
        private void Start()
        {
            if (Material == null) return;
            // A -90 degree X rotation lays the local XY circle flat on the world XZ plane.
            var go = new GameObject("reach_ring"); go.transform.SetParent(transform, false); go.transform.position = Surface(transform.position) + Vector3.up*.05f; go.transform.rotation = Quaternion.Euler(-90f,0,0);
            _line = go.AddComponent<LineRenderer>(); _line.sharedMaterial = Material; _line.useWorldSpace = false; _line.loop = true; _line.alignment = LineAlignment.TransformZ; _line.widthMultiplier = .08f; _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _line.receiveShadows = false;
            // 72 points spaced 5 degrees apart; loop closes the last gap.
            _line.positionCount = 72; for (int i=0;i<72;i++){ float a=i*Mathf.PI*2f/72f; _line.SetPosition(i,new Vector3(Mathf.Cos(a)*Plugin.Radius,Mathf.Sin(a)*Plugin.Radius,0)); }
            UpdateColor();
        }
        private void Update() { _age += Time.deltaTime; UpdateColor(); }
        private void UpdateColor()
        {
            // With Delay 1 and Lifetime 2, age 2 gives alpha factor 0.5. If Material was null,
            // _line stays null and nothing is drawn.
            if (_line == null) return; var c = Color; c.a *= _age < Delay ? 0f : Mathf.Clamp01(1f - (_age-Delay)/Lifetime); _line.startColor = c; _line.endColor = c;
        }
    }
}
