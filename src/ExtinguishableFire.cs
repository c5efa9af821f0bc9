using UnityEngine;

public class ExtinguishableFire : MonoBehaviour {

	ParticleSystem m_ParticleSystem;

	void Start () {

		m_ParticleSystem = GetComponent<ParticleSystem>();

	}

	/// <summary>
	/// Stops the fire's particles; once it is out, further calls change nothing.
	/// </summary>
	public void Extinguish()
	{
		m_ParticleSystem.Stop();
	}
}
