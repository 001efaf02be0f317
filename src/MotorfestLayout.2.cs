/*
 * Holds every position, size, angle and opacity of the speedometer HUD as public fields and maps
 * them to and from the ini. Positions lie in the 0–1920 by 0–1080 range that the layout sliders
 * cover, and the renderer scales each one about the gauge centre (gX, gY). Load and Save use the
 * same section and key names, and Load's defaults equal the field initializers. Px and Py are
 * derived rather than stored, so UpdatePrecomputes must run after any change to nStartX, nStartY,
 * globalScale or the sweep offsets; the constructor, Load and every layout slider call it.
 */
using System.Drawing;
using GTA;

namespace MotorfestSpeedometer
{
    public class MotorfestLayout
    {
        // Global Variables Mapping
        public int bgThemeIndex = 0;
        /// <summary>
        /// globalScale multiplies every size and every distance from the gauge centre, and the
        /// global offsets shift the whole HUD after scaling. bgThemeIndex is clamped where the
        /// theme texture is loaded, not here.
        /// </summary>
        public float globalScale = 1.0f, globalOffsetX = 0.0f, globalOffsetY = 0.0f;

        // Background Variables Mapping
        public float gX = 1690.3562f, gY = 210.65355f, gSize = 367.50058f, gRot = 0.0f;
        /// <summary>
        /// Opacity fields here and below are alpha values that go straight into Color.FromArgb, so
        /// they must stay within 0–255.
        /// </summary>
        public int gAlpha = 255;

        // Halftone Variables Mapping
        public float hfX = 1692.4879f, hfY = 212.54434f, hfSize = 341.0f, hfRot = -60.0f;
        /// <summary>
        /// hfRot is added to the live needle angle, so the halftone turns with the needle and keeps
        /// this fixed offset from it.
        /// </summary>
        public int hfAlpha = 255;

        // Needle & Sweep Variables Mapping
        public float nStartX = 1728.0f, nStartY = 301.0f, nSize = 102.0f;
        /// <summary>
        /// nStartX and nStartY place the needle at the start angle, and the renderer rotates that
        /// point about (Px, Py) as RPM rises. The sweep from nStartAngle to nEndAngle, in degrees
        /// and in either order, spans zero to full RPM. nLinearFactor is an exponent on RPM, so
        /// values below 1 move the needle faster at low RPM. nTextureRot turns only the needle
        /// texture.
        /// </summary>
        public float nStartAngle = -60.0f, nEndAngle = 180.0f, nTextureRot = -90.0f, nLinearFactor = 0.72f;
        /// <summary>
        /// When set, the needle and the sweep dots turn red once target RPM reaches 0.98.
        /// </summary>
        public bool nColorChange = true;
        public int nAlpha = 255;

        /// <summary>
        /// arcStep is the angle in degrees between sweep dots, kept at 0.5 or more by both the
        /// slider and the renderer; arcRadius is each dot's distance from the sweep pivot.
        /// </summary>
        public float arcSize = 20.0f, arcStep = 3.0f, arcRadius = 127.0f;
        /// <summary>
        /// The constructor overwrites Px and Py through UpdatePrecomputes, so these initial values
        /// never reach the screen.
        /// </summary>
        public float arcOffsetX = 0.0f, arcOffsetY = 355.0f, Px = 1752.0f, Py = 385.0f;
        public int arcAlpha = 180;

        // Speed, Gear & Units
        public float tSpeedX = 1763.1842f, tSpeedY = 317.13925f, tSpeedScale = 1.0f, digitWidthRatio = 0.75f, tSpeedSpacing = 19.0f;
        /// <summary>
        /// tSpeedSpacing is the distance between the centres of neighbouring speed digits, and
        /// digitWidthRatio narrows the 45-unit base digit width before scaling.
        /// </summary>
        public int speedAlpha = 255;

        public float unitX = 1763.103f, unitY = 338.55368f, unitScale = 1.0f;
        public int unitAlpha = 180;

        public float gearX = 1762.2236f, gearY = 247.58177f, gearSize = 50.0f;
        public int gearAlpha = 255;

        // Indicator Positions
        public float indX = 1784.8315f, indY = 341.01764f, indScale = 0.75f, indSpacing = 35.0f;
        /// <summary>
        /// The icon position is the top-left corner of the middle (ESP) icon, with the ABS and TCS
        /// icons a scaled indSpacing to its left and right.
        /// </summary>
        public int indAlpha = 255;

        public MotorfestLayout()
        {
            UpdatePrecomputes();
        }

        /// <summary>
        /// Example with the defaults: Px = 1728 + 1.0 × 0 = 1728 and Py = 301 + 1.0 × 355 = 656.
        /// Because globalScale enters here, a change of scale moves this pivot and needs a new
        /// call.
        /// </summary>
        public void UpdatePrecomputes()
        {
            this.Px = nStartX + (globalScale * arcOffsetX);
            this.Py = nStartY + (globalScale * arcOffsetY);
        }

        /// <summary>
        /// Any key missing from the file gets the same value as the field initializer. No range
        /// checks are made here: the script clamps the theme index when it loads the texture, and
        /// other values are used as read.
        /// </summary>
        public void Load(ScriptSettings config)
        {
            // Global Profile Loading
            bgThemeIndex = config.GetValue<int>("Global", "ThemeIndex", 0);
            globalScale = config.GetValue<float>("Global", "Scale", 1.0f);
            globalOffsetX = config.GetValue<float>("Global", "OffsetX", 0.0f);
            globalOffsetY = config.GetValue<float>("Global", "OffsetY", 0.0f);

            // Gauge Background Profile Loading
            gX = config.GetValue<float>("Gauge", "X", 1690.3562f);
            gY = config.GetValue<float>("Gauge", "Y", 210.65355f);
            gSize = config.GetValue<float>("Gauge", "Size", 367.50058f);
            gRot = config.GetValue<float>("Gauge", "Rotation", 0.0f);
            gAlpha = config.GetValue<int>("Gauge", "Opacity", 255);

            // Halftone Background Profile Loading
            hfX = config.GetValue<float>("Halftone", "X", 1692.4879f);
            hfY = config.GetValue<float>("Halftone", "Y", 212.54434f);
            hfSize = config.GetValue<float>("Halftone", "Size", 341.0f);
            hfRot = config.GetValue<float>("Halftone", "Rotation", -60.0f);
            hfAlpha = config.GetValue<int>("Halftone", "Opacity", 255);

            // Needle Sweep Profile Loading
            nStartX = config.GetValue<float>("Needle", "PivotX", 1728.0f);
            nStartY = config.GetValue<float>("Needle", "PivotY", 301.0f);
            nSize = config.GetValue<float>("Needle", "Size", 102.0f);
            nStartAngle = config.GetValue<float>("Needle", "StartAngle", -60.0f);
            nEndAngle = config.GetValue<float>("Needle", "EndAngle", 180.0f);
            nTextureRot = config.GetValue<float>("Needle", "TextureRotation", -90.0f);
            nLinearFactor = config.GetValue<float>("Needle", "LinearFactor", 0.72f);
            nColorChange = config.GetValue<bool>("Needle", "ColorChange", true);
            nAlpha = config.GetValue<int>("Needle", "Opacity", 255);

            arcSize = config.GetValue<float>("Needle", "SweepSize", 20.0f);
            arcStep = config.GetValue<float>("Needle", "SweepStep", 3.0f);
            arcRadius = config.GetValue<float>("Needle", "SweepRadius", 127.0f);
            arcOffsetX = config.GetValue<float>("Needle", "SweepOffsetX", 0.0f);
            arcOffsetY = config.GetValue<float>("Needle", "SweepOffsetY", 355.0f);
            arcAlpha = config.GetValue<int>("Needle", "SweepOpacity", 180);

            // Digits Clusters Text Profile Loading
            tSpeedX = config.GetValue<float>("Digits", "SpeedX", 1763.1842f);
            tSpeedY = config.GetValue<float>("Digits", "SpeedY", 317.13925f);
            tSpeedScale = config.GetValue<float>("Digits", "SpeedScale", 1.0f);
            digitWidthRatio = config.GetValue<float>("Digits", "DigitWidthRatio", 0.75f);
            tSpeedSpacing = config.GetValue<float>("Digits", "SpeedSpacing", 19.0f);
            speedAlpha = config.GetValue<int>("Digits", "SpeedOpacity", 255);

            unitX = config.GetValue<float>("Digits", "UnitX", 1763.103f);
            unitY = config.GetValue<float>("Digits", "UnitY", 338.55368f);
            unitScale = config.GetValue<float>("Digits", "UnitScale", 1.0f);
            unitAlpha = config.GetValue<int>("Digits", "UnitOpacity", 180);

            gearX = config.GetValue<float>("Digits", "GearX", 1762.2236f);
            gearY = config.GetValue<float>("Digits", "GearY", 247.58177f);
            gearSize = config.GetValue<float>("Digits", "GearSize", 50.0f);
            gearAlpha = config.GetValue<int>("Digits", "GearOpacity", 255);

            // Status Icons Cluster Profile Loading
            indX = config.GetValue<float>("AssistIcons", "IconsX", 1784.8315f);
            indY = config.GetValue<float>("AssistIcons", "IconsY", 341.01764f);
            indScale = config.GetValue<float>("AssistIcons", "IconsScale", 0.75f);
            indSpacing = config.GetValue<float>("AssistIcons", "IconsSpacing", 35.0f);
            indAlpha = config.GetValue<int>("AssistIcons", "IconsOpacity", 255);

            // Recomputes Px and Py from the values just read.
            UpdatePrecomputes();
        }

        /// <summary>
        /// Writes every layout field except the derived Px and Py; the caller saves the file.
        /// </summary>
        public void Save(ScriptSettings config)
        {
            config.SetValue("Global", "ThemeIndex", bgThemeIndex);
            config.SetValue("Global", "Scale", globalScale);
            config.SetValue("Global", "OffsetX", globalOffsetX);
            config.SetValue("Global", "OffsetY", globalOffsetY);

            config.SetValue("Gauge", "X", gX);
            config.SetValue("Gauge", "Y", gY);
            config.SetValue("Gauge", "Size", gSize);
            config.SetValue("Gauge", "Rotation", gRot);
            config.SetValue("Gauge", "Opacity", gAlpha);

            config.SetValue("Halftone", "X", hfX);
            config.SetValue("Halftone", "Y", hfY);
            config.SetValue("Halftone", "Size", hfSize);
            config.SetValue("Halftone", "Rotation", hfRot);
            config.SetValue("Halftone", "Opacity", hfAlpha);

            config.SetValue("Needle", "PivotX", nStartX);
            config.SetValue("Needle", "PivotY", nStartY);
            config.SetValue("Needle", "Size", nSize);
            config.SetValue("Needle", "StartAngle", nStartAngle);
            config.SetValue("Needle", "EndAngle", nEndAngle);
            config.SetValue("Needle", "TextureRotation", nTextureRot);
            config.SetValue("Needle", "LinearFactor", nLinearFactor);
            config.SetValue("Needle", "ColorChange", nColorChange);
            config.SetValue("Needle", "Opacity", nAlpha);
            config.SetValue("Needle", "SweepSize", arcSize);
            config.SetValue("Needle", "SweepStep", arcStep);
            config.SetValue("Needle", "SweepRadius", arcRadius);
            config.SetValue("Needle", "SweepOffsetX", arcOffsetX);
            config.SetValue("Needle", "SweepOffsetY", arcOffsetY);
            config.SetValue("Needle", "SweepOpacity", arcAlpha);

            config.SetValue("Digits", "SpeedX", tSpeedX);
            config.SetValue("Digits", "SpeedY", tSpeedY);
            config.SetValue("Digits", "SpeedScale", tSpeedScale);
            config.SetValue("Digits", "DigitWidthRatio", digitWidthRatio);
            config.SetValue("Digits", "SpeedSpacing", tSpeedSpacing);
            config.SetValue("Digits", "SpeedOpacity", speedAlpha);
            config.SetValue("Digits", "UnitX", unitX);
            config.SetValue("Digits", "UnitY", unitY);
            config.SetValue("Digits", "UnitScale", unitScale);
            config.SetValue("Digits", "UnitOpacity", unitAlpha);
            config.SetValue("Digits", "GearX", gearX);
            config.SetValue("Digits", "GearY", gearY);
            config.SetValue("Digits", "GearSize", gearSize);
            config.SetValue("Digits", "GearOpacity", gearAlpha);

            config.SetValue("AssistIcons", "IconsX", indX);
            config.SetValue("AssistIcons", "IconsY", indY);
            config.SetValue("AssistIcons", "IconsScale", indScale);
            config.SetValue("AssistIcons", "IconsSpacing", indSpacing);
            config.SetValue("AssistIcons", "IconsOpacity", indAlpha);
        }
    }
}
