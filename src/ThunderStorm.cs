using UnityEngine;

namespace StaffWhirls
{
    /// <summary>
    /// The storm's controller. On the client that owns the storm it pulses every StormInterval for StormLife,
    /// then removes the storm once its clouds, which stop emitting at StormLife, had their longest life to fade.
    /// </summary>
    public sealed class ThunderStorm : MonoBehaviour
    {
        public Character Owner;
        public ItemDrop.ItemData Item;
        public HitData.DamageTypes Damage;
        private ZNetView _view; private float _age, _next, _fade;
        private void Start()
        {
            _view = GetComponent<ZNetView>();
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) _fade = Mathf.Max(_fade, ps.main.startLifetime.constantMax);
        }
        private void Update()
        {
            if (_view == null || !_view.IsOwner()) return; _age += Time.deltaTime;
            if (_age < Plugin.StormLife && _age >= _next) { _next += Plugin.StormInterval; Plugin.StormPulse(Owner, Item, Damage, transform.position); }
            if (_age >= Plugin.StormLife + _fade) ZNetScene.instance.Destroy(gameObject);
        }
    }
}
