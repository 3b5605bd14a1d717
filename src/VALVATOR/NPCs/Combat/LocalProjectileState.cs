/*
 * Tracks whether a local projectile is alive, and when it dies, stops its effects and removes the
 * object.
 */
using System.Collections.Generic;
using EditorAttributes;
using UnityEngine;

namespace VALVATOR.NPCs.Combat
{
    public class LocalProjectileState : MonoBehaviour, IProjectileState
    {
        [SerializeField][ReadOnly] private bool isAlive = true;

        private List<ParticleSystem> _particleSystems = new();
        private List<MeshRenderer> _meshRenderers = new();

        public bool IsAlive => isAlive;

        public void SetIsAlive(bool newValue)
        {
            // Setting true only sets the flag; renderers hidden earlier are not re-enabled.
            isAlive = newValue;

            if (!newValue)
            {
                // Only active children are collected. Their particles stop emitting and their
                // meshes are hidden, and the object is destroyed 5 s later so the particles have
                // time to finish.
                GetComponentsInChildren(false, _particleSystems);
                foreach (var particle in _particleSystems)
                {
                    particle.Stop();
                }
                GetComponentsInChildren(false, _meshRenderers);
                foreach (var meshRenderer in _meshRenderers)
                {
                    meshRenderer.enabled = false;
                }
                Destroy(gameObject, 5.0f);
            }
        }
    }
}
