/*
 * Quits the application on the frame Escape is pressed; the editor ignores Application.Quit.
 */
using UnityEngine;

namespace Template.Scripts.Utilities
{
    public class EscToQuit : MonoBehaviour
    {
        void Update()
        {
            if (!Input.GetKeyDown(KeyCode.Escape)) return;
            Application.Quit();
        }
    }
}
