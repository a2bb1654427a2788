using UnityEngine;

namespace StaffWhirls
{
    /// <summary>
    /// Lives on the visuals, so it runs only while they show: every Interval it emits arcs at a random point
    /// within the Aoe radius and plays one of its sounds.
    /// </summary>
    public sealed class LightningField : MonoBehaviour
    {
        public ParticleSystem Arcs;
        public ZSFX[] Sounds;
        public float Interval;
        private float _wait;
        private void Update()
        {
            if ((_wait -= Time.deltaTime) > 0f) return; _wait = Interval;
            if (Arcs != null) { var p = Random.insideUnitCircle * Plugin.Radius; Arcs.transform.position = transform.position + new Vector3(p.x, 0f, p.y); Arcs.Emit(2); }
            if (Sounds != null && Sounds.Length > 0) Sounds[Random.Range(0, Sounds.Length)].Play();
        }
    }
}
