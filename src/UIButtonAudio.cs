/*
 * Plays the UI click cue whenever the sibling Button is clicked, listening only while this
 * component is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
namespace TheLastFort {
[RequireComponent(typeof(Button))]
public sealed class UIButtonAudio : MonoBehaviour {
    private Button button;
    private void Awake(){button=GetComponent<Button>();}
    private void OnEnable(){if(button)button.onClick.AddListener(Play);}
    private void OnDisable(){if(button)button.onClick.RemoveListener(Play);}
    private void Play(){GameAudioDirector.Play(GameSound.UiClick,Vector3.zero);}
}
}
