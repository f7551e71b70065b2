/*
 * While Ui.WantsCursor is set, Harmony patches make TakeInput return false and skip camera mouse
 * capture, leaving the cursor free and visible.
 */
using HarmonyLib;
using UnityEngine;

namespace Warband
{
    // Keep the panel clickable while everything else is silent.
    [HarmonyPatch]
    internal static class InputBlock
    {
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPostfix]
        private static void NoInput(ref bool __result)
        {
            // A postfix runs after the original, so this overrides its result.
            if (Ui.WantsCursor) __result = false;
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        [HarmonyPrefix]
        private static bool Mouse()
        {
            if (!Ui.WantsCursor) return true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Returning false skips the original, so it cannot relock the cursor.
            return false;
        }
    }
}
