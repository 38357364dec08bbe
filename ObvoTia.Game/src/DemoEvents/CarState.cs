/*
 * Records one car's moment for a demo: each DemoEvent subclass copies what it needs from the
 * driver or vehicle in Register and returns itself, so one call both fills and yields the event.
 * Car state takes the transform pose and rigid-body velocities, Horn takes the horn flag, and
 * PowerUpActivation takes the held power-up type.
 */
using System;
using DemoEvents;
using UnityEngine;

namespace DemoEvents
{
    [Serializable]
    public class CarState : DemoEvent
    {
        public SerializableVector3
            Position,
            Velocity,
            AngularVelocity;
        public SerializableQuaternion
            Rotation;

        /// <summary>
        /// Unity vectors and quaternions are stored through conversion to the serializable types so
        /// the event can be serialized.
        /// </summary>
        public override DemoEvent Register(Driver driver, Vehicle vehicle)
        {
            this.Position = vehicle.transform.position;
            this.Rotation = vehicle.transform.rotation;
            this.Velocity = vehicle.Body.velocity;
            this.AngularVelocity = vehicle.Body.angularVelocity;
            return this;
        }
    }

    [Serializable]
    public class Horn : DemoEvent
    {
        public bool IsHorning;

        public override DemoEvent Register(Driver driver, Vehicle vehicle)
        {
            IsHorning = driver.IsHorning();
            return this;
        }
    }

    [Serializable]
    public class PowerUpActivation : DemoEvent
    {
        public PowerUp.EType type;

        public override DemoEvent Register(Driver driver, Vehicle vehicle)
        {
            type = driver.heldPowerUp.Value;
            return this;
        }
    }
}
