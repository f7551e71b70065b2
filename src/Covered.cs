using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Warband
{
    // Whether a UI element outside the HUD covers a rectangle on the screen. The
    // rectangle is sampled on a 3x3 grid and the answer is kept for 0.2 seconds.
    internal static class Covered
    {
        private static readonly List<RaycastResult> Hits = new List<RaycastResult>();

        /// <summary>
        /// Screen coordinates with y measured from the top. A width of 0 or less means never
        /// covered.
        /// </summary>
        internal static Rect Rect;

        private static bool _covered;
        private static float _next;
        private static PointerEventData _ped;
        private static EventSystem _es;

        internal static bool IsCovered()
        {
            // Uses unscaled time, so the 0.2 s cache still expires while the game's time scale is
            // 0.
            if (Time.unscaledTime < _next) return _covered;
            _next = Time.unscaledTime + 0.2f;
            _covered = Check();
            return _covered;
        }

        private static bool Check()
        {
            // A hidden cursor always counts as not covered.
            if (!Cursor.visible || Rect.width <= 0f || EventSystem.current == null) return false;
            var hud = Hud.instance != null ? Hud.instance.transform : null;
            // The pointer data belongs to one EventSystem, so it is recreated when the current one
            // changes.
            if (_ped == null || _es != EventSystem.current)
            {
                _es = EventSystem.current;
                _ped = new PointerEventData(_es);
            }
            // Any raycast hit at a sample point that is not part of the HUD counts.
            float[] steps = { 0.1f, 0.5f, 0.9f };
            // Samples at 10%, 50% and 90% on each axis, for 9 raycasts, keeping the points away
            // from the rectangle's edges.
            foreach (var fx in steps)
            {
                foreach (var fy in steps)
                {
                    var p = new Vector2(Rect.x + Rect.width * fx, Rect.y + Rect.height * fy);
                    // Event positions count y from the bottom of the screen, so the top-down Rect
                    // y is flipped.
                    _ped.position = new Vector2(p.x, Screen.height - p.y);
                    Hits.Clear();
                    EventSystem.current.RaycastAll(_ped, Hits);
                    // The first hit outside the HUD decides. Any hit at all counts when there is
                    // no HUD.
                    foreach (var result in Hits)
                        if (result.gameObject != null && !(hud != null && result.gameObject.transform.IsChildOf(hud)))
                            return true;
                }
            }
            return false;
        }
    }
}
