using UnityEngine;

namespace StaffWhirls
{
    /// <summary>The light falls from its starting intensity to 0 over Duration.</summary>
    public sealed class LightPulse : MonoBehaviour
    {
        public float Duration;
        private Light _light; private float _start, _age;
        private void Start() { _light = GetComponent<Light>(); if (_light != null) _start = _light.intensity; }
        private void Update() { if (_light == null) return; _age += Time.deltaTime; _light.intensity = _start * Mathf.Clamp01(1f - _age / Duration); }
    }
}
