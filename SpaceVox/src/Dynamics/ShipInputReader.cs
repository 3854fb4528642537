/*
 * Builds an Input System action map for one ship's seat and, every frame, passes its readings to
 * the ShipController on the same object. Seat 0 gets W/A/D/S keys plus mouse buttons, and any
 * other seat gets arrow keys. Both seats also get the same gamepad bindings. AssignDevices then
 * limits the map to the keyboard, the mouse (seat 0 only) and the gamepad at the seat's position
 * in Gamepad.all. The map is built in Awake or SetPlayer, enabled in OnEnable and disposed in
 * OnDestroy, so SetPlayer can swap seats at runtime.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SpaceVox.Dynamics
{
    [RequireComponent(typeof(ShipController))]
    public class ShipInputReader : MonoBehaviour
    {
        /// <summary>
        /// Seat number: 0 selects the W/A/D layout and mouse, and any other value selects the
        /// arrow-key layout. It also indexes Gamepad.all.
        /// </summary>
        [SerializeField] private int playerIndex;

        private ShipController controller;
        private InputActionMap map;
        private InputAction thrust, turn, fire, special, shield;

        public const string GamepadLegend = "Pad: A thrust, X fire, B or RB special, Y or LB shield";
        public int PlayerIndex => playerIndex;

        /// <summary>
        /// These label helpers are kept in step with BuildActions by hand, so changing a binding
        /// there means changing these strings too.
        /// </summary>
        public static string FlyKeys(int player) => player == 0 ? "W A D" : "Arrow keys";
        public static string FireKey(int player) => player == 0 ? "Space" : "Right Ctrl";
        public static string SpecialKey(int player) => player == 0 ? "Left Shift / E / Right Click" : "Right Shift";
        public static string ShieldKey(int player) => player == 0 ? "S" : "Down Arrow";

        public static string SpecialKeyShort(int player) => player == 0 ? "L-Shift/E/RMB" : "R-Shift";
        public static string ShieldKeyShort(int player) => player == 0 ? "S" : "Down";

        public void SetPlayer(int index)
        {
            // Rebuilds when the seat changes, or when SetPlayer runs before Awake has made a map.
            // The old map is disabled and disposed first so its actions stop reading.
            if (index != playerIndex || map == null)
            {
                playerIndex = index;
                if (map != null) { map.Disable(); map.Dispose(); }
                BuildActions();
            }
            // Runs even when the seat is unchanged, so calling again re-pairs a gamepad connected
            // since.
            AssignDevices();
            // An inactive component is left disabled here; OnEnable enables the map later.
            if (isActiveAndEnabled) map.Enable();
        }

        private void Awake()
        {
            controller = GetComponent<ShipController>();
            // Keeps a map already built by an earlier SetPlayer call.
            if (map == null) BuildActions();
        }

        private void OnEnable()
        {
            AssignDevices();
            map.Enable();
        }

        private void OnDisable() => map.Disable();
        private void OnDestroy() => map?.Dispose();

        private void Update()
        {
            // Polled each frame rather than through callbacks. Thrust is whatever the winning
            // binding reports, from 0 to 1, and turn ranges from -1 to 1.
            controller.SetInput(new ShipInput
            {
                thrust = thrust.ReadValue<float>(),
                turn = turn.ReadValue<float>(),
                fire = fire.IsPressed(),
                special = special.IsPressed(),
                shield = shield.IsPressed()
            });
        }

        private void BuildActions()
        {
            map = new InputActionMap("Ship" + playerIndex);
            thrust = map.AddAction("Thrust", InputActionType.Value);
            turn = map.AddAction("Turn", InputActionType.Value);
            fire = map.AddAction("Fire", InputActionType.Button);
            special = map.AddAction("Special", InputActionType.Button);
            shield = map.AddAction("Shield", InputActionType.Button);

            if (playerIndex == 0)
            {
                thrust.AddBinding("<Keyboard>/w");
                // The 1DAxis composite gives -1 for A and +1 for D.
                turn.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/a").With("Positive", "<Keyboard>/d");
                fire.AddBinding("<Keyboard>/space");
                special.AddBinding("<Keyboard>/leftShift");
                special.AddBinding("<Keyboard>/e");
                special.AddBinding("<Mouse>/rightButton");
                shield.AddBinding("<Keyboard>/s");
            }
            else
            {
                thrust.AddBinding("<Keyboard>/upArrow");
                turn.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/leftArrow").With("Positive", "<Keyboard>/rightArrow");
                fire.AddBinding("<Keyboard>/rightCtrl");
                special.AddBinding("<Keyboard>/rightShift");
                shield.AddBinding("<Keyboard>/downArrow");
            }
            // Gamepad layered onto either seat.
            thrust.AddBinding("<Gamepad>/rightTrigger");
            thrust.AddBinding("<Gamepad>/buttonSouth");
            turn.AddBinding("<Gamepad>/leftStick/x");
            fire.AddBinding("<Gamepad>/buttonWest");
            special.AddBinding("<Gamepad>/buttonEast");
            special.AddBinding("<Gamepad>/rightShoulder");
            shield.AddBinding("<Gamepad>/buttonNorth");
            shield.AddBinding("<Gamepad>/leftShoulder");
        }

        private void AssignDevices()
        {
            var devices = new List<InputDevice>();
            if (Keyboard.current != null) devices.Add(Keyboard.current);
            if (playerIndex == 0 && Mouse.current != null) devices.Add(Mouse.current);
            // With only one pad connected, seat 1 gets no gamepad and reads the keyboard alone.
            if (Gamepad.all.Count > playerIndex) devices.Add(Gamepad.all[playerIndex]);
            // Restricting devices keeps seat 0's pad from driving seat 1. Seats sharing the
            // keyboard are separated only by their distinct keys.
            map.devices = devices.ToArray();
        }
    }
}
