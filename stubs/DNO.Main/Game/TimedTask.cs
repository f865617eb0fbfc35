// Stand-in for a plain game behaviour that runs a timed task as a coroutine (as the game's fades and timed UI tasks do).
using System.Collections;
using UnityEngine;

namespace Game;

public class TimedTask : MonoBehaviour
{
    public IEnumerator Routine;
    public Coroutine Coroutine;
    public float StartedAt = -1f, DoneAt = -1f;

    /// Starts the task: it waits `seconds` and then records when it finished.
    public Coroutine Begin(float seconds)
    {
        StartedAt = Time.time;
        DoneAt = -1f;
        Routine = Run(seconds);
        return Coroutine = StartCoroutine(Routine);
    }

    IEnumerator Run(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        DoneAt = Time.time;
    }
}
