// Stand-in for the compass mod that the plug-in looks up by name: a strip near the top of the
// screen on a canvas of its own, with the four cardinal letters placed by the camera's heading,
// and the font it draws them with.
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NavCompass;

[BepInPlugin("navcompass.standin", "NavCompass", "1.0.0")]
public class NavCompassPlugin : BaseUnityPlugin
{
    private static NavCompassPlugin _instance;
    private RectTransform _stripRect;
    private TMP_FontAsset _font;
    private readonly TextMeshProUGUI[] _letters = new TextMeshProUGUI[4];

    private void Awake()
    {
        _instance = this;
        GameObject canvas = new GameObject("NavCompass_Canvas", typeof(RectTransform), typeof(Canvas));
        canvas.GetComponent<Canvas>().sortingOrder = 10;
        GameObject strip = new GameObject("CompassStrip", typeof(RectTransform), typeof(Image));
        _stripRect = (RectTransform)strip.transform;
        _stripRect.SetParent(canvas.transform, false);
        _stripRect.anchorMin = _stripRect.anchorMax = new Vector2(0.5f, 1f);
        _stripRect.pivot = new Vector2(0.5f, 1f);
        _stripRect.anchoredPosition = new Vector2(0f, -20f);
        _stripRect.sizeDelta = new Vector2(560f, 36f);
        Image bg = strip.GetComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0.45f);
        bg.raycastTarget = false;
        string[] names = { "N", "E", "S", "W" };
        for (int i = 0; i < 4; i++)
        {
            GameObject go = new GameObject(names[i], typeof(RectTransform), typeof(TextMeshProUGUI));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(_stripRect, false);
            rt.sizeDelta = new Vector2(30f, 30f);
            _letters[i] = go.GetComponent<TextMeshProUGUI>();
            _letters[i].text = names[i];
            _letters[i].font = GetFont();
            _letters[i].raycastTarget = false;
        }
        Logger.LogInfo("NavCompass ready");
    }

    // Each letter sits where its bearing is, -90..90 degrees from the heading across the strip.
    private void LateUpdate()
    {
        if (GameCamera.instance == null) return;
        Vector3 f = GameCamera.instance.transform.forward;
        float heading = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        for (int i = 0; i < 4; i++)
        {
            float delta = Mathf.DeltaAngle(heading, i * 90f);
            _letters[i].gameObject.SetActive(Mathf.Abs(delta) <= 90f);
            ((RectTransform)_letters[i].transform).anchoredPosition = new Vector2(delta / 90f * 260f, 0f);
        }
    }

    public TMP_FontAsset GetFont()
    {
        if (_font != null) return _font;
        foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
            if (f.name == "AveriaSerifLibre-Regular") _font = TMP_FontAsset.CreateFontAsset(f);
        return _font;
    }
}
