// Stand-in for the host game's UI (assembly Mafi.Unity), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Unity.Ui;
using Mafi.Unity.UiStatic;
using Mafi.Unity.UiToolkit;
using UnityEngine;

namespace Mafi.Unity.InputControl
{
    /// <summary>
    /// Finds the entity under the mouse by the camera's projection (a tile is 2 world units, the game's Z is
    /// Unity's Y). Every frame, a left click in the world (not over the UI) opens the picked entity's inspector.
    /// </summary>
    public class CursorPickingManager
    {
        /// <summary>How far (screen pixels) from an entity's projected centre tile the mouse may be to pick it.</summary>
        public const float PickRadiusPx = 24f;

        private readonly EntitiesManager m_entities;
        private readonly InspectorsManager m_inspectors;
        private readonly UiRoot m_uiRoot;

        public CursorPickingManager(EntitiesManager entities, InspectorsManager inspectors, UiRoot uiRoot)
        {
            m_entities = entities;
            m_inspectors = inspectors;
            m_uiRoot = uiRoot;
            FrameHook.Attach("CursorPickingManager", () =>
            {
                if (UnityEngine.Input.GetMouseButtonDown(0) && !m_uiRoot.IsOverUi(UiScaleHelper.MousePosition)
                    && TryPickEntity(out IRenderedEntity picked))
                    m_inspectors.TryActivate(picked);
            });
        }

        /// <summary>The entity whose centre tile projects nearest to the mouse, within PickRadiusPx.</summary>
        public bool TryPickEntity(out IRenderedEntity entity)
        {
            entity = null;
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            Vector3 mouse = UnityEngine.Input.mousePosition;
            float best = PickRadiusPx;
            foreach (IRenderedEntity candidate in m_entities.GetAllEntitiesOfType<IRenderedEntity>())
            {
                Tile3i tile;
                if (candidate is IStaticEntity s) tile = s.CenterTile;
                else if (candidate is Transport t) tile = t.CenterTile;
                else continue;
                Vector3 sp = cam.WorldToScreenPoint(new Vector3(tile.X * 2f, tile.Z * 2f, tile.Y * 2f));
                if (sp.z < 0f) continue;
                float dx = sp.x - mouse.x, dy = sp.y - mouse.y;
                float distance = MathF.Sqrt(dx * dx + dy * dy);
                if (distance < best)
                {
                    best = distance;
                    entity = candidate;
                }
            }
            return entity != null;
        }
    }
}

namespace Mafi.Unity.Entities
{
    /// <summary>Keeps the entities drawn highlighted, each with its colour, under a key.</summary>
    public class EntitiesRenderingManager
    {
        private readonly Dictionary<ulong, (IRenderedEntity Entity, ColorRgba Color)> m_highlights = new();
        private ulong m_nextKey = 1;

        /// <summary>Stand-in only: the current highlights by key.</summary>
        public IReadOnlyDictionary<ulong, (IRenderedEntity Entity, ColorRgba Color)> Highlights => m_highlights;

        public ulong AddHighlight(IRenderedEntity entity, ColorRgba color)
        {
            ulong key = m_nextKey++;
            m_highlights.Add(key, (entity, color));
            return key;
        }

        public void RemoveHighlight(ulong key) => m_highlights.Remove(key);
    }
}

namespace Mafi.Unity.Camera
{
    public class CameraController
    {
        /// <summary>Moves the main camera over the tile: x and z to tile * 2 (the game's Y is Unity's Z).</summary>
        public void PanTo(Tile2f position)
        {
            Transform transform = UnityEngine.Camera.main.transform;
            transform.position = new Vector3(position.X.Value * 2f, transform.position.y, position.Y.Value * 2f);
        }
    }
}
