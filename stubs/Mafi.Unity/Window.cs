// Stand-in for the host game's UI (assembly Mafi.Unity), written from the mod's calls; not the game's code.
using System;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Library
{
    /// <summary>
    /// A window: a title bar (HeaderElement: title, pin button when pinning is enabled, close button) above
    /// its Body. Its root is placed absolutely by style.left/top; Open puts it under a UiRoot, Close takes it off.
    /// </summary>
    public class Window : UiComponent
    {
        private readonly UnityEngine.UIElements.Label m_title, m_pinButton, m_closeButton;
        private float m_width = 600f, m_height = 400f;
        private bool m_placed;

        public VisualElement HeaderElement { get; }
        public Column Body { get; }
        public bool IsPinned { get; private set; }
        public bool IsOpen => RootElement.parent != null;
        public event Action<Window> OnCloseStart;

        public Window(LocStrFormatted title)
        {
            RootElement.style.position = Position.Absolute;
            RootElement.style.flexDirection = FlexDirection.Column;
            RootElement.style.backgroundColor = new UnityEngine.Color(0.09f, 0.1f, 0.12f, 0.97f);

            HeaderElement = new VisualElement();
            HeaderElement.style.flexDirection = FlexDirection.Row;
            HeaderElement.style.height = 32f;
            HeaderElement.style.backgroundColor = new UnityEngine.Color(0.16f, 0.18f, 0.21f, 1f);
            m_title = new UnityEngine.UIElements.Label(UiText.Of(title));
            m_title.style.flexGrow = 1f;
            m_title.style.fontSize = 18f;
            m_pinButton = headerButton("Pin", () =>
            {
                IsPinned = !IsPinned;
                m_pinButton.text = IsPinned ? "Unpin" : "Pin";
            });
            m_pinButton.style.display = DisplayStyle.None;
            m_closeButton = headerButton("X", Close);
            HeaderElement.Add(m_title);
            HeaderElement.Add(m_pinButton);
            HeaderElement.Add(m_closeButton);
            RootElement.Add(HeaderElement);

            Body = new Column();
            SetPadding(Body.RootElement, 8f);
            Add(Body);
            WindowSize(new Px(m_width), new Px(m_height));
        }

        private static UnityEngine.UIElements.Label headerButton(string text, Action onClick)
        {
            var button = new UnityEngine.UIElements.Label(text);
            button.style.width = 48f;
            button.style.unityTextAlign = TextAnchor.MiddleCenter;
            button.RegisterCallback<ClickEvent>(_ => onClick());
            return button;
        }

        public void WindowSize(Px width, Px height)
        {
            m_width = width.Pixels;
            m_height = height.Pixels;
            RootElement.style.width = m_width;
            RootElement.style.height = m_height;
        }

        /// <summary>Shows the pin button in the title bar; clicking it pins or unpins the window.</summary>
        public void EnablePinning() => m_pinButton.style.display = DisplayStyle.Flex;

        /// <summary>Puts the window under the UiRoot; the first time it is placed at InitialPosition.</summary>
        public void Open(UiRoot uiRoot)
        {
            if (!m_placed)
            {
                Vector2 pos = InitialPosition(m_width, m_height);
                RootElement.style.left = pos.x;
                RootElement.style.top = pos.y;
                m_placed = true;
            }
            if (RootElement.parent != uiRoot.RootElement) uiRoot.RootElement.Add(RootElement);
        }

        /// <summary>Raises OnCloseStart, then takes the window off the screen. Does nothing when it isn't open.</summary>
        public void Close()
        {
            if (!IsOpen) return;
            OnCloseStart?.Invoke(this);
            RootElement.parent?.Remove(RootElement);
        }

        /// <summary>Centred on the screen.</summary>
        protected virtual Vector2 InitialPosition(float width, float height)
            => new(Mathf.Max(0f, (Screen.width - width) / 2f), Mathf.Max(0f, (Screen.height - height) / 2f));

        protected void SetTitle(string title) => m_title.text = title;
    }
}
