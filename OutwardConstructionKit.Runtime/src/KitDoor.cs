/*
 * Builds a door object at a given position and rotation. It tries to place the game's door model
 * under it through PropDonor, and falls back to a plain blue slab when that placement throws or
 * returns nothing. It then adds an "Interaction" child whose trigger, activator and area switch
 * are wired together while the child is inactive, and switched on only once they are set up.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardConstructionKit.Runtime
{
    /// <summary>
    /// A door to another area: the game's door model if one can be placed, otherwise a
    /// plain slab, with an interaction prompt that switches area through the game's
    /// <c>InteractionSwitchArea</c>.
    /// </summary>
    internal static class KitDoor
    {
        public static GameObject Build(
            string name, Vector3 pos, Quaternion rot, int areaId, int spawnIndex,
            RegionManifest.PropReference model)
        {
            GameObject door = new GameObject(name);
            door.transform.position = pos;
            door.transform.rotation = rot;

            GameObject placed = null;
            // If placing the model fails, the error is logged and the door still gets a slab, so a
            // door is always returned.
            try
            {
                placed = PropDonor.PlaceDoorModel(SceneManager.GetActiveScene(), model, pos, rot);
            }
            catch (Exception error)
            {
                KitPlugin.Log.LogError(string.Format(
                    "Couldn't place door model '{0}': {1}", model.path, error));
            }
            if (placed != null)
            {
                // Keeping world position leaves the model at the pose it was placed with, which
                // matches the door's own pose.
                placed.transform.SetParent(door.transform, true);
            }
            else
            {
                AddSlab(door.transform);
            }

            GameObject interaction = new GameObject("Interaction");
            // The child stays inactive while its components are added and configured, so they are
            // only enabled once the trigger, activator and area switch are linked.
            interaction.SetActive(false);
            interaction.transform.SetParent(door.transform, false);
            // This is in the door's local space, because the parenting above kept local values:
            // 1.3 up and 0.35 forward of the door's origin.
            interaction.transform.localPosition = new Vector3(0f, 1.3f, 0.35f);
            InteractionTriggerBase trigger = interaction.AddComponent<InteractionTriggerBase>();
            InteractionActivator activator = interaction.AddComponent<InteractionActivator>();
            InteractionSwitchArea switchArea = interaction.AddComponent<InteractionSwitchArea>();
            trigger.GenerateColliderIfNone = true;
            trigger.DetectionColliderRadius = 0.8f;
            trigger.SetActivator(activator);
            activator.BasicInteraction = switchArea;
            // The number is cast straight to AreaEnum, so it has to be the enum's numeric value.
            switchArea.Area = (AreaManager.AreaEnum)areaId;
            switchArea.SpawnPoint = spawnIndex;
            interaction.SetActive(true);
            trigger.SendActivationOverNetwork = false;
            return door;
        }

        private static void AddSlab(Transform parent)
        {
            GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            slab.name = "Slab";
            // The cube's collider is removed, so the slab is only something to see and is not
            // solid.
            UnityEngine.Object.Destroy(slab.GetComponent<Collider>());
            slab.transform.SetParent(parent, false);
            slab.transform.localPosition = new Vector3(0f, 1.4f, 0f);
            slab.transform.localScale = new Vector3(1.6f, 2.8f, 0.2f);
            Renderer renderer = slab.GetComponent<Renderer>();
            // If the Standard shader can't be found, the primitive keeps its default material and
            // only its colour is changed.
            Shader standard = Shader.Find("Standard");
            if (standard != null)
            {
                renderer.material = new Material(standard);
            }
            renderer.material.color = new Color(0.25f, 0.45f, 0.75f);
        }
    }
}
