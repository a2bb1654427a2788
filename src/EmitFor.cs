using UnityEngine;

namespace StaffWhirls
{
    /// <summary>After Seconds the particle systems below stop emitting, so what they emitted fades out.</summary>
    public sealed class EmitFor : MonoBehaviour
    {
        public float Seconds;
        private float _age;
        private void Update()
        {
            if (_age >= Seconds || (_age += Time.deltaTime) < Seconds) return;
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }
    }
}
