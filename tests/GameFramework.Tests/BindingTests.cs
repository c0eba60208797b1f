/*
 * Each test builds a GameObject that carries a UGUI control and a binding, then either sets the
 * binding's Value and checks the control, or changes the control and checks what the binding
 * reports. Host.RunFrame is called where a change made on the control is expected to reach the
 * binding only on a frame.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GameFramework.Tests
{
    public class BindingTests : EngineTest
    {
        /// <summary>
        /// T goes last so the control components are added, and their Awake has run, before the
        /// binding's own Awake; the binding is then fetched back from the new object.
        /// </summary>
        private static T Make<T>(params Type[] components) where T : Component
        {
            var types = new Type[components.Length + 1];
            components.CopyTo(types, 0);
            types[components.Length] = typeof(T);
            return new GameObject(typeof(T).Name, types).GetComponent<T>();
        }

        [Fact]
        public void TextAndVisibleBindingsShowTheValue()
        {
            var text = Make<UGUITextBinding>(typeof(Text));
            text.Value = "Loading";
            Assert.Equal("Loading", text.GetComponent<Text>().text);

            var visible = Make<UGUIVisibleBinding>(typeof(Image));
            visible.Graphic = visible.GetComponent<Graphic>();
            visible.Value = false;
            Assert.False(visible.Graphic.enabled);
        }

        [Fact]
        public void ToggleAndSliderBindingsWorkBothWays()
        {
            var toggle = Make<UGUIToggleBinding>(typeof(Toggle));
            toggle.Toggle = toggle.GetComponent<Toggle>();
            toggle.Value = true;
            Assert.True(toggle.Toggle.isOn);
            // Running a frame before subscribing lets Start and the first Update pass, so only the
            // isOn change made afterwards is expected to reach OnValueInput.
            Host.RunFrame();
            bool? input = null;
            toggle.OnValueInput += v => input = v;
            toggle.Toggle.isOn = false;
            Host.RunFrame();
            Assert.False(input);
            Assert.False(toggle.Value);

            var slider = Make<UGUISliderBinding>(typeof(Slider));
            slider.UpperBound = 10;
            // A value of 15 above the UpperBound of 10 is expected to reach the slider as 10.
            slider.Value = 15;
            Assert.Equal(10f, slider.Slider.value);
            Host.RunFrame();
            double? polled = null;
            slider.OnValueInput += v => polled = v;
            // A frame with the slider unchanged must raise no input, so polled stays null.
            Host.RunFrame();
            Assert.Null(polled);
            slider.Slider.value = -4;
            Host.RunFrame();
            // The slider moved to -4 is expected to come back as 0, both in the reported input and
            // in Value.
            Assert.Equal(0, polled);
            Assert.Equal(0, slider.Value);
        }

        [Fact]
        public void ClicksInsideTheIntervalOrWhileBlockedAreDropped()
        {
            var click = Make<UGUIOnClickBinding>(typeof(Button));
            var count = 0;
            click.Action = () => count++;
            click.Button.onClick.Invoke();
            // The second click comes at once, inside the default click interval, so only the first
            // one runs the action.
            click.Button.onClick.Invoke();
            Assert.Equal(1, count);
            // With the interval at zero, only Block is left to drop a click.
            click.ClickInterval = 0;
            click.Block = true;
            click.Button.onClick.Invoke();
            Assert.Equal(1, count);
            click.Block = false;
            click.Button.onClick.Invoke();
            Assert.Equal(2, count);
        }

        [Fact]
        public void TheParamsClickPassesArgsAndLogsAThrow()
        {
            var click = Make<UGUIOnClickParamsBinding>(typeof(Button));
            object[] passed = null;
            click.Args = new object[] { 3, "gold" };
            click.Action = args =>
            {
                passed = args;
                throw new InvalidOperationException("shop closed");
            };
            // The action's exception must not escape Invoke, and the log captured around the click
            // must hold its message.
            var log = CaptureLog(() => click.Button.onClick.Invoke());
            Assert.Equal(new object[] { 3, "gold" }, passed);
            Assert.Contains("shop closed", log);
        }

        [Fact]
        public void TheRawImageBindingSizesNativelyCompressedOrCustomAndRescales()
        {
            // Static loaders are swapped in: textures come from Resources, and every texture size
            // reads as 128 by 64.
            UGUIRawImageBinding.TextureLoader = Resources.Load<Texture>;
            UGUIRawImageBinding.TextureSizeLoader = path => new Vector2(128, 64);
            var raw = Make<UGUIRawImageBinding>(typeof(RawImage));
            var rect = raw.RawImage.rectTransform;
            // anchorMax is set to one first, so the assertion below shows the binding resetting it
            // to zero.
            rect.anchorMax = Vector2.one;
            raw.Value = "placeholder";
            Assert.Equal("placeholder", raw.RawImage.texture.name);
            // Uncompressed, the size is 64 by 32 at scale 1 and 128 by 64 at scale 2, matching the
            // placeholder size in the Resources test below. Marked compressed, it follows
            // TextureSizeLoader's 128 by 64 times the kept scale of 2, giving 256 by 128.
            Assert.Equal(new Vector2(64, 32), rect.sizeDelta);
            Assert.Equal(Vector2.zero, rect.anchorMax);
            raw.UpdateScale(2);
            Assert.Equal(new Vector2(128, 64), rect.sizeDelta);

            raw.TextureCompressed = true;
            raw.Value = "placeholder";
            Assert.Equal(new Vector2(256, 128), rect.sizeDelta);

            raw.MakePixelPerfect = false;
            raw.UseCustomSize = true;
            // With custom size on and pixel-perfect sizing off, the size is expected to be 100 by
            // 100 rather than one taken from the texture.
            raw.UpdateScale(1);
            Assert.Equal(new Vector2(100, 100), rect.sizeDelta);
            // A path that fails to load is expected to leave the previous texture in place.
            raw.Value = "missing";
            Assert.Equal("placeholder", raw.RawImage.texture.name);
        }

        [Fact]
        public void ResourcesImageBindingsLoadThePng()
        {
            var image = Make<UGUIResourcesImageBinding>(typeof(Image));
            image.Value = "placeholder";
            Assert.Equal(new Vector2(64, 32), image.Image.rectTransform.sizeDelta);

            var raw = Make<UGUIResourcesRawImageBinding>(typeof(RawImage));
            // A scale of 0.5 halves the 64 by 32 placeholder to 32 by 16.
            raw.Scale = new Vector2(0.5f, 0.5f);
            raw.Value = "placeholder";
            Assert.Equal(new Vector2(32, 16), raw.RawImage.rectTransform.sizeDelta);
        }

        [Fact]
        public void RuntimeImageBindingsTakeTheLoadersSprite()
        {
            // The loader returns the placeholder sprite renamed to the requested path, so
            // sprite.name shows which path the binding asked for.
            UGUIRuntimeImageBinding.RuntimeSpriteLoader = path =>
            {
                var sprite = Resources.Load<Sprite>("placeholder");
                if (sprite != null) sprite.name = path;
                return sprite;
            };
            var image = Make<UGUIRuntimeImageBinding>(typeof(Image));
            image.Image.type = Image.Type.Sliced;
            image.Value = "icon";
            Assert.Equal("icon", image.Image.sprite.name);
            // A sliced image is expected to keep a zero size, while the active binding below,
            // whose image keeps the default Simple type, takes the sprite's 64 by 32.
            Assert.Equal(Vector2.zero, image.Image.rectTransform.sizeDelta);

            var active = Make<UGUIRuntimeActiveImageBinding>(typeof(Image));
            active.ActivePath = "on";
            active.DeactivePath = "off";
            active.Value = true;
            Assert.Equal("on", active.Image.sprite.name);
            Assert.Equal(new Vector2(64, 32), active.Image.rectTransform.sizeDelta);
            active.Value = false;
            Assert.Equal("off", active.Image.sprite.name);
        }
    }
}
