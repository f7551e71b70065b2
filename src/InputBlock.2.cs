using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Warband;
[HarmonyPatch]
static class InputBlock
{
	[HarmonyPrefix]
	[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
	static bool Mouse()
	{
		if (!Ui.WantsCursor) return true;
		Cursor.lockState = CursorLockMode.None;
		Cursor.visible = true;
		// Returning false skips the original capture method, so it cannot undo the unlock above.
		return false;
	}
	[HarmonyPostfix]
	[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
	static void NoInput(ref bool __result)
	{
		if (Ui.WantsCursor) __result = false;
	}
}
