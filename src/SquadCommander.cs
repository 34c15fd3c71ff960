/*
 * Keeps a persistent selection of squads and turns screen commands into movement orders. Squads
 * join one at a time through Select, or all at once through a box reported by the camera
 * controller, which replaces the selection; Update also prunes squads that were destroyed, wiped
 * out or deselected. A command point is projected onto a horizontal ground plane, and the selected
 * squads are spread around it in a centred grid. A label shows the count with input hints, or a
 * no-route message after a failed order.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TheLastFort {

	/// <summary>Постоянный выбор отрядов и приказ движения выбранным отрядам.</summary>
	public sealed class SquadCommander : UnityEngine.MonoBehaviour {

		[UnityEngine.SerializeField] UnityEngine.Camera worldCamera;
		[UnityEngine.SerializeField] StrategyCameraController cameraController;
		[UnityEngine.SerializeField] EventSystem eventSystem;
		[UnityEngine.SerializeField] CampfireUpgradePanel panel;
		[UnityEngine.SerializeField] TMP_Text selectionLabel;
		[UnityEngine.SerializeField, UnityEngine.Min (0.5f)] float squadSpacing = 3.5f;
		[UnityEngine.SerializeField] float groundHeight;
		[UnityEngine.SerializeField] string desktopFormat = "Отрядов: {0} · Клик — добавить · Рамка — заменить · ПКМ — приказ";
		[UnityEngine.SerializeField] string touchFormat = "Отрядов: {0} · Удержание + рамка — выбор · Касание земли — приказ";
		[UnityEngine.SerializeField] string noRouteText = "Нет свободного пути к выбранной точке.";

		/// <summary>
		/// The joining order is kept, and OrderAt uses it to assign grid slots.
		/// </summary>
		readonly List<SoldierSquad> selected = new List<SoldierSquad> ();
		UiPointerBlocker ui;
		bool touchSelection, orderFailed;

		public bool HasSelection => selected.Count > 0;
		public event Action SelectionChanged;
		public event Action<SoldierSquad> MoveOrderIssued;
		/// <summary>Выбранные отряды в порядке присоединения.</summary>
		public IReadOnlyList<SoldierSquad> SelectedSquads => selected;
		/// <summary>Контроллер стратегической камеры.</summary>
		public StrategyCameraController CameraController => cameraController;

		void Awake () {
			if (worldCamera == null || cameraController == null || eventSystem == null || panel == null) {
				UnityEngine.Debug.LogError ("Управлению отрядами нужны камера, контроллер камеры, EventSystem и панель.", this);
				enabled = false; return;
			}
			ui = new UiPointerBlocker (eventSystem, panel.CameraPassThroughBackdrop);
			RefreshLabel ();
		}

		public void Select (SoldierSquad squad, bool touch) {
			// Paused games, null squads and squads with no living soldiers are ignored;
			// re-selecting a squad that is already selected only updates the hints.
			if (UnityEngine.Time.timeScale <= 0f || squad == null || squad.LivingCount == 0) return;
			if (!selected.Contains (squad)) {
				selected.Add (squad);
				squad.SetSelected (true);
			}
			touchSelection = touch;
			orderFailed = false;
			RefreshLabel ();
			SelectionChanged?.Invoke ();
		}
		/// <summary>Заменяет выбор отрядами живых солдат, видимых внутри рамки.</summary>
		void SelectArea (UnityEngine.Rect area, bool touch) {
			foreach (SoldierSquad current in selected)
				if (current != null) current.SetSelected (false);
			selected.Clear ();
			// Only living soldiers in this commander's scene that belong to a squad count, and a
			// squad is selected if any one of its soldiers projects inside the box.
			foreach (SoldierUnit candidate in SoldierUnit.Active) {
				if (candidate == null || !candidate.IsAlive || candidate.Squad == null ||
					candidate.gameObject.scene != gameObject.scene) continue;
				Collider body = candidate.GetComponent<Collider> ();
				UnityEngine.Vector3 screen = worldCamera.WorldToScreenPoint (body != null
					? body.bounds.center : candidate.transform.position);
				// screen.z > 0 excludes points behind the camera.
				if (screen.z > 0f && area.Contains (new UnityEngine.Vector2 (screen.x, screen.y)) &&
					!selected.Contains (candidate.Squad)) {
					selected.Add (candidate.Squad);
					candidate.Squad.SetSelected (true);
				}
			}
			panel.Close ();
			touchSelection = touch;
			orderFailed = false;
			RefreshLabel ();
			SelectionChanged?.Invoke ();
		}
		public void ClearSelection () {
			foreach (SoldierSquad current in selected)
				if (current != null) current.SetSelected (false);
			selected.Clear ();
			RefreshLabel ();
			SelectionChanged?.Invoke ();
		}

		void Update () {
			if (UnityEngine.Time.timeScale <= 0f || !UnityEngine.Application.isFocused) return;
			// Squads that were destroyed, wiped out or deselected elsewhere are dropped, and
			// SelectionChanged fires only when something was removed.
			if (selected.RemoveAll (squad => squad == null || squad.LivingCount == 0 || !squad.IsSelected) > 0)
				SelectionChanged?.Invoke ();
			if (cameraController.TryConsumeBoxSelection (out UnityEngine.Rect area))
				SelectArea (area, cameraController.BoxSelectionWasTouch);
			RefreshLabel ();
			if (cameraController.TryConsumeCommand (out UnityEngine.Vector2 command)) OrderAt (command);
		}

		public void OrderAt (UnityEngine.Vector2 point) {
			if (!HasSelection || UnityEngine.Time.timeScale <= 0f || ui.IsBlocked (point)) return;
			var plane = new UnityEngine.Plane (UnityEngine.Vector3.up, new UnityEngine.Vector3 (0f, groundHeight, 0f));
			UnityEngine.Ray ray = worldCamera.ScreenPointToRay (point);
			// No order is issued if the ray never meets the ground plane.
			if (!plane.Raycast (ray, out float distance)) return;
			UnityEngine.Vector3 center = ray.GetPoint (distance);
			// Five squads give 3 columns and 2 rows: the first row sits at x -1, 0 and 1, the
			// shorter second row is centred at -0.5 and 0.5, and the rows sit at z -0.5 and 0.5,
			// all multiplied by squadSpacing.
			int columns = UnityEngine.Mathf.CeilToInt (UnityEngine.Mathf.Sqrt (selected.Count));
			int rows = UnityEngine.Mathf.CeilToInt (selected.Count / (float) columns);
			orderFailed = false;
			for (int index = 0; index < selected.Count; index++) {
				int row = index / columns;
				int rowColumns = UnityEngine.Mathf.Min (columns, selected.Count - row * columns);
				var offset = new UnityEngine.Vector3 (index % columns - (rowColumns - 1) * 0.5f, 0f,
					row - (rows - 1) * 0.5f) * squadSpacing;
				// A single squad without a route marks the whole order as failed, while the other
				// squads still move and are reported.
				if (!selected[index].MoveTo (center + offset)) orderFailed = true;
				else MoveOrderIssued?.Invoke (selected[index]);
			}
			RefreshLabel ();
		}

		void RefreshLabel () {
			if (selectionLabel == null) return;
			int count = selected.Count;
			// The label is hidden whenever nothing is selected.
			selectionLabel.gameObject.SetActive (count > 0);
			if (count > 0)
				selectionLabel.text = orderFailed ? noRouteText :
					string.Format (touchSelection ? touchFormat : desktopFormat, count);
		}
		/// <summary>
		/// Disabling releases every squad's selected state.
		/// </summary>
		void OnDisable () { ClearSelection (); }
	}
}
