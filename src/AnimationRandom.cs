/*
 * Plays the Animation's default clip from a random point 10% to 40% through, when playOnStart is
 * set.
 */
using UnityEngine;

public class AnimationRandom : MonoBehaviour
{
    public Animation anim;
    public bool playOnStart = true;

    public void Start()
    {
        if (playOnStart)
        {
            anim.Play();
            anim[anim.clip.name].normalizedTime = Random.Range(0.1f, 0.4f);
            anim.Sample();
        }
    }
}
