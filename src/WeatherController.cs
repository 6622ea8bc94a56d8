/*
 * Reacts to weather changes raised by World.me. Each change destroys the sprites left by the
 * previous weather and turns the tinted overlay on. It then fades the overlay in for rain or
 * drought, or out for clear weather. When it rains, it places animated Rain and Mist sprites on
 * every given tile. Any other weather value leaves the overlay colour as it is.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class WeatherController : MonoBehaviour
{
    [SerializeField]
    private Image weatherOverlay;

    private List<GameObject> weatherGameObjects = new List<GameObject>();

    private void Start()
    {
        World.me.cbOnChangeWeather += SetWeather;
    }

    private void SetWeather(Weather weather, List<Tile> tiles)
    {
        for (int i = 0; i < weatherGameObjects.Count; i++)
        {
            Destroy(weatherGameObjects[i]);
        }

        weatherGameObjects.Clear();

        weatherOverlay.gameObject.SetActive(true);

        if (weather == Weather.Clear)
        {
            // Fades out from the overlay's current colour and alpha, then turns the overlay off.
            StartCoroutine(ReverseTransition());
        }
        else if (weather == Weather.Raining)
        {
            StartCoroutine(Transition(0.6f, 0.6f, 0.6f, 0.25f));
        }
        else if (weather == Weather.Drought)
        {
            StartCoroutine(Transition(0.75f, 0.6f, 0.00f, 0.25f));
        }

        for (int i = 0; i < tiles.Count; i++)
        {
            if (weather == Weather.Raining)
            {
                CreateWeatherObject("Rain", tiles[i]);
                CreateWeatherObject("Mist", tiles[i]);
            }
        }
    }

    private System.Collections.IEnumerator Transition(float r, float g, float b, float alpha)
    {
        float currAlpha = 0;

        while (currAlpha < alpha)
        {
            // Alpha rises by 0.25 per second, so the 0.25 target is reached after about one
            // second; the last step can overshoot it slightly.
            currAlpha += Time.deltaTime / 4.0f;

            weatherOverlay.color = new Color(r, g, b, currAlpha);
            yield return null;
        }
    }

    private System.Collections.IEnumerator ReverseTransition()
    {
        float currAlpha = weatherOverlay.color.a;
        float r = weatherOverlay.color.r;
        float g = weatherOverlay.color.g;
        float b = weatherOverlay.color.b;

        while (currAlpha > 0)
        {
            currAlpha -= Time.deltaTime / 4.0f;

            weatherOverlay.color = new Color(r, g, b, currAlpha);
            yield return null;
        }

        weatherOverlay.gameObject.SetActive(false);
    }

    private void CreateWeatherObject(string name, Tile t)
    {
        // Named after the sprite and the tile's X and Y, e.g. "Rain(3, 5)".
        GameObject weather = new GameObject(string.Format("{0}({1}, {2})", name, t.X, t.Y));

        weather.transform.SetParent(transform);
        weather.transform.position = new Vector3(t.PosX, t.PosY);

        weather.AddComponent<SpriteRenderer>().sortingLayerName = "Weather";

        SpriteAnimator weatherAnimation = weather.AddComponent<SpriteAnimator>();
        weatherAnimation.animations = AnimationStore.getAnimation(name);
        // Each object starts at a random frame index below the first animation's frame count.
        weatherAnimation.Play("default", true, Random.Range(0, weatherAnimation.animations[0].frames.Length));

        weatherGameObjects.Add(weather);
    }
}
