/*
 * Draws a flat ring of Radius metres, 5 cm above the ground under this object, as a closed line in
 * Color, and removes it once the component has run for Until seconds.
 */
using UnityEngine;

namespace StaffWhirls
{
    /// <summary>Like GroundRing: a flat circle of Radius on the surface in Color, shown until Until seconds.</summary>
    public sealed class ReachRing : MonoBehaviour
    {
        public Material Material;
        public Color Color;
        public float Radius;
        public float Until;
        private GameObject _ring; private float _age;
        private void Start()
        {
            // Without a material no ring is made, so Update has nothing to remove.
            if (Material == null) return;
            _ring = new GameObject("reach_ring"); _ring.transform.SetParent(transform, false); _ring.transform.position = GroundRing.Surface(transform.position) + Vector3.up * .05f;
            // The circle is laid out in the local XY plane, so the -90° turn about X lays it flat,
            // and TransformZ alignment makes the line face up.
            _ring.transform.rotation = Quaternion.Euler(-90f, 0, 0); var line = _ring.AddComponent<LineRenderer>(); line.sharedMaterial = Material; line.useWorldSpace = false; line.loop = true;
            line.alignment = LineAlignment.TransformZ; line.widthMultiplier = .1f; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false; line.startColor = Color; line.endColor = Color;
            // 96 points on a circle of Radius; loop = true joins the last point back to the first.
            line.positionCount = 96; for (int i = 0; i < 96; i++) { float a = i * Mathf.PI * 2f / 96f; line.SetPosition(i, new Vector3(Mathf.Cos(a) * Radius, Mathf.Sin(a) * Radius, 0)); }
        }
        /// <summary>
        /// _age starts at the first Update, so an Until of 0 or less removes the ring on that
        /// frame; only the child is destroyed, not this component.
        /// </summary>
        private void Update() { if (_ring != null && (_age += Time.deltaTime) >= Until) Destroy(_ring); }
    }
}
