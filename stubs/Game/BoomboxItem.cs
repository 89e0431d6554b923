// Stands in for the game's BoomboxItem: the vanilla boombox that plays one of its songs at random.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BoomboxItem : GrabbableObject
{
    public AudioSource boomboxAudio;
    public AudioClip[] musicAudios;
    public AudioClip[] stopAudios;
    public bool isPlayingMusic;
    public int timesPlayedWithoutTurningOff;
    private Coroutine pitchDownRoutine;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start()
    {
        base.Start();
        if (boomboxAudio == null)
        {
            boomboxAudio = GetComponent<AudioSource>();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMusic(bool startMusic, bool pitchDown = false)
    {
        if (startMusic)
        {
            // A fade still running would otherwise pull the new song's pitch down.
            if (pitchDownRoutine != null)
            {
                StopCoroutine(pitchDownRoutine);
                pitchDownRoutine = null;
            }

            boomboxAudio.clip = musicAudios[Random.Range(0, musicAudios.Length)];
            boomboxAudio.pitch = 1f;
            boomboxAudio.Play();
            timesPlayedWithoutTurningOff++;
        }
        else if (isPlayingMusic)
        {
            if (pitchDown)
            {
                pitchDownRoutine = StartCoroutine(MusicPitchDown());
            }
            else
            {
                boomboxAudio.Stop();
            }

            boomboxAudio.PlayOneShot(stopAudios[Random.Range(0, stopAudios.Length)]);
            timesPlayedWithoutTurningOff = 0;
        }

        isBeingUsed = startMusic;
        isPlayingMusic = startMusic;
    }

    // The song winds down over about a second, as when the battery dies.
    private IEnumerator MusicPitchDown()
    {
        float start = boomboxAudio.pitch;
        for (float t = 0f; t < 1f; t += Time.deltaTime)
        {
            boomboxAudio.pitch = Mathf.Lerp(start, 0f, t);
            yield return null;
        }

        boomboxAudio.Stop();
        pitchDownRoutine = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PocketItem()
    {
        // The game turns the music off when the boombox goes into a pocket.
        if (isPlayingMusic)
        {
            StartMusic(false, false);
        }
    }

    public override void ItemActivate(bool used)
    {
        base.ItemActivate(used);
        StartMusic(used);
    }

    public override void UseUpBatteries()
    {
        base.UseUpBatteries();
        StartMusic(false, true);
    }
}
