using SpaceVox.Dynamics;
using UnityEngine;

namespace SpaceVox.Net
{
    /// <summary>
    /// Drives a ship with the opponent's latest received input.
    /// </summary>
    [RequireComponent(typeof(ShipController))]
    public class RemoteShipInput : MonoBehaviour
    {
        /// <summary>Latest intent received from the opponent.</summary>
        public static ShipInput Latest;

        private ShipController controller;

        private void Awake()
        {
            controller = GetComponent<ShipController>();
        }

        private void OnEnable()
        {
            // Each enable starts from neutral input, so a new ship does not act on the previous
            // match's last input.
            Latest = default(ShipInput);
        }

        private void Update()
        {
            // Applies the shared latest input every frame, so every enabled instance steers the
            // same way.
            controller.SetInput(Latest);
        }
    }
}
