// Stand-in for the game's types the plugin reads: camera rigs, the damage-number manager, price
// holograms, the pause state and the current run. The game cannot run here; the host creates these
// as the game would.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();

        public Camera sceneCam;
        public Camera uiCam;

        private void Awake() { instancesList.Add(this); }
        private void OnDestroy() { instancesList.Remove(this); }
    }

    public class DamageNumberManager : MonoBehaviour
    {
        // The particle system that draws the numbers, on the manager's own GameObject.
        private ParticleSystem ps;

        private void Awake() { ps = GetComponent<ParticleSystem>(); }
    }

    public class CostHologramContent : MonoBehaviour
    {
        public int displayValue;
        public TextMeshRenderer targetTextMesh;

        // Shows the price on the hologram's text each frame.
        private void Update()
        {
            if (targetTextMesh) targetTextMesh.text = "$" + displayValue;
        }
    }

    // The hologram's text (a TextMeshPro renderer in the game).
    public class TextMeshRenderer : Renderer
    {
        public string text;
    }

    public static class PauseManager
    {
        public static bool isPaused { get; set; }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }
}
