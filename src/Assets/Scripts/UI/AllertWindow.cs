/*
 * Shows a message by activating its object; with a positive delay the async method hides it again
 * after that many seconds, e.g. 1.5 waits 1500 ms.
 */
using System.Threading.Tasks;
using TMPro;
using UnityEngine;

public class AllertWindow : MonoBehaviour
{
    [SerializeField] private TMP_Text _messageText = null;

    public async void ShowAllert(string message, float hideDelay = 0f)
    {
        _messageText.text = message;
        gameObject.SetActive(true);

        if (hideDelay > 0f)
        {
            await Task.Delay((int)(hideDelay * 1000));
            gameObject.SetActive(false);
        }
    }

    public void OnCloseClick()
    {
        gameObject.SetActive(false);
    }
}
