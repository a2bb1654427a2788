using UnityEngine;

namespace StaffWhirls
{
    /// <summary>Keeps the Aoe's visuals off for its activation delay, on for its lifetime, then off again.</summary>
    public sealed class PhaseEffects : MonoBehaviour
    {
        public GameObject Visuals;
        public float Delay;
        public float Lifetime;
        private float _age;
        private void Update()
        {
            _age += Time.deltaTime; bool on = _age >= Delay && _age < Delay + Lifetime;
            if (Visuals != null && Visuals.activeSelf != on) Visuals.SetActive(on);
        }
    }
}
