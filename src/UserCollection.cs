/*
 * Serializable snapshot of one device ID with a position and a rotation.
 */
using System;
using UnityEngine;

namespace NormeVan
{
    [Serializable]
    public class UserCollection
    {
        public String deviceID;
        public Vector3 position;
        public Vector3 Rotation;
    }
}
