using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.Devices
{
    /// <summary>PowerView scene (Gen 2 only, fired not state-reporting)</summary>
    public class PowerViewScene : SOLNOTECButtonDevice
    {
        /// <summary>Parent hub</summary>
        private readonly PowerViewHub pHub;

        /// <summary>Controller scene ID</summary>
        private int pSceneID;

        /// <summary>Room name</summary>
        private string pRoom = string.Empty;

        /// <summary>Initializes a new scene associated with a hub</summary>
        internal PowerViewScene(PowerViewHub hub, int id, string name)
        {
            // parent association
            pHub = hub;
            // The id is set first because ID and the fallback name below are built from it.
            assignSceneID(id);

            // synthetic unique identifier (apart from the shade of the same number)
            ID = $"{hub.Key}/scene/{id}";
            Address = hub.Address;
            // A blank name falls back to "Scene N" so every scene has a display name.
            Name = string.IsNullOrWhiteSpace(name) ? $"Scene {id}" : name.Trim();
            Manufacturer = "Hunter Douglas";
            Model = "Scene";

            // always available, nothing to discover
            isAvailable = true;
            // Marked ready at once because scenes report no state to wait for.
            isInitialized = true;
        }

        #region  To be defined on a per-device basis as appropriate
        /// <summary>Controller scene identifier</summary>
        public int SceneID => pSceneID;

        /// <summary>Assign the scene identity (internal)</summary>
        private void assignSceneID(int value)
        {
            pSceneID = value;
        }

        /// <summary>Associated room name</summary>
        public string Room => pRoom;

        /// <summary>Assign the associated room name (internal)</summary>
        internal void assignRoom(string value)
        {
            pRoom = value;
        }
        #endregion

        /// <summary>Display override</summary>
        /// <returns>String version of this object</returns>
        public override string ToString()
        {
            return $"ID: <{ID}>, Name: <{Name}>, Available: <{(isAvailable ? "Yes" : "No")}>";
        }

        /// <summary>Fire button command</summary>
        public override void setPress()
        {
            onConsole?.Invoke($"PowerViewScene: {Name}???");
            // Firing goes through the hub, which polls again so linked shades update.
            pHub.fireScene(this);
        }
    }
}
