/*
 * Base tab page that shows or hides its object; subclasses may override either.
 */
using UnityEngine;

public class TabContent : MonoBehaviour
{
    public virtual void Activate()
    {
        gameObject.SetActive(true);
    }

    public virtual void Deactivate()
    {
        gameObject.SetActive(false);
    }
}
