/*
 * Hides the Reporter on the same GameObject when it wakes, then opens it when Left Control, Left
 * Shift and L are held together, checking nothing while it is already shown.
 */
using UnityEngine;

public class ReporterShower : MonoBehaviour {
    public bool IsShowing;
    Reporter ReporterTarget;
    void Awake() {
        ReporterTarget = GetComponent<Reporter>();
        ReporterTarget.show = false;
    }

    // Update is called once per frame
    void Update() {
        if (ReporterTarget.show) {
            return;
        }
        if (Input.GetKey(KeyCode.LeftControl) && Input.GetKey(KeyCode.LeftShift) && Input.GetKey(KeyCode.L)) {
            GetComponent<Reporter>().doShow();
            Debug.Log("Show log");
        }
    }
}
