/*
 * Extinguishes every ExtinguishableFire struck by this object's particles, checking each collision
 * reported for the hit object.
 */
using System.Collections.Generic;
using UnityEngine;

public class ParticleCollision : MonoBehaviour {

	ParticleSystem m_ParticleSystem;

	List<ParticleCollisionEvent> m_CollisionEvents = new List<ParticleCollisionEvent>();

	void Start () {

		m_ParticleSystem = GetComponent<ParticleSystem>();

	}

	void OnParticleCollision(GameObject other)
	{

		// Fills the reused list and returns the event count, so the loop is bounded by that count
		// and not by the list's size.
		int numCollisionEvents = m_ParticleSystem.GetCollisionEvents(other, m_CollisionEvents);

		for (int i = 0; i < numCollisionEvents; i++)
        {
            var fire = m_CollisionEvents[i].colliderComponent.GetComponent<ExtinguishableFire>();
            if (fire != null)
            {
                fire.Extinguish();
            }
        }
	}
}
