using UnityEngine;

namespace StaffWhirls
{
    /// <summary>
    /// Until Until seconds, at random moments lights the cloud light up to Peak and emits arcs at a random point
    /// within Radius; the light falls back to 0 in a quarter second.
    /// </summary>
    public sealed class StormFlicker : MonoBehaviour
    {
        public ParticleSystem Arcs;
        public Light Light;
        public float Peak;
        public float Radius;
        public float Until;
        private float _age, _wait;
        private void Update()
        {
            _age += Time.deltaTime;
            if (Light != null) Light.intensity = Mathf.Max(0f, Light.intensity - Peak * 4f * Time.deltaTime);
            if (_age >= Until || (_wait -= Time.deltaTime) > 0f) return; _wait = Random.Range(0.3f, 1.2f);
            if (Light != null) Light.intensity = Peak;
            if (Arcs != null) { var p = Random.insideUnitCircle * Radius; Arcs.transform.position = transform.position + new Vector3(p.x, 0f, p.y); Arcs.Emit(1); }
        }
    }
}
