using UnityEngine;

public class LobbySettingsEnabler : MonoBehaviour
{
    [SerializeField]
    private GameObject[] gameOnly;

    private void OnEnable()
    {
        // In edit mode these game-only objects are hidden.
        for (int i = 0; i < gameOnly.Length; i++)
        {
            gameOnly[i].SetActive(!World.isEditMode);
        }
    }

    // Start is called before the first frame update
    private void Start()
    {

    }

    // Update is called once per frame
    private void Update()
    {
        
    }
}
