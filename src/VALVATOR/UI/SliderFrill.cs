/*
 * Animates a slider as decoration by setting its value each frame from Perlin noise sampled along
 * time times speed. The offset picks the noise row, so sliders with different offsets move
 * differently.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    [RequireComponent(typeof(Slider))]
    public class SliderFrill : MonoBehaviour
    {
        private Slider _mySlider;

        [SerializeField]
        private float speed;

        [SerializeField]
        [Range(0f, 10)]
        private float offset;

        private void Awake()
        {
            _mySlider = GetComponent<Slider>();
        }

        private void Update()
        {
            _mySlider.value = Mathf.PerlinNoise(Time.time * speed, offset);
        }
    }
}
