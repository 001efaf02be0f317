/*
 * Holds the screen placement, size, rotation and alpha of each part of a speedometer gauge, read
 * from and written to the INI section named by Name. Load reads each setting with a built-in
 * default and clamps the speed alpha and scale. It then derives the needle pivot Px, Py from the
 * needle's start and end points and angles. Save writes the settings back under the same keys.
 * Floats go through GetFloat and SetFloat, so they are stored with a dot decimal separator
 * whatever the system culture.
 */
using System;
using System.Globalization;
using GTA;

namespace MotorfestSpeedometer
{
    public class MotorfestLayout
    {
        /// <summary>
        /// Used as the settings section for every key, so changing it before Load or Save reads or
        /// writes a different section.
        /// </summary>
        public string Name = "Motorfest";
        // === BACKGROUND THEME SELECTOR ===
        public int bgThemeIndex;

        // === GLOBAL OFFSETS & SCALES ===
        public float globalOffsetX;
        public float globalOffsetY;
        public float globalScale;

        // === GAUGE BACKGROUND ===
        public float gX, gY, gSize, gRot;
        public int gAlpha;

        // === NEEDLE ===
        public float nStartX, nStartY;
        public float nEndX, nEndY;
        public float nSize;
        /// <summary>
        /// Angles are in degrees; their difference is the sweep UpdatePrecomputes uses, 212 with
        /// the defaults of -4 and 208.
        /// </summary>
        public float nStartAngle, nEndAngle;
        public float nTextureRot;
        public int nAlpha;
        public bool nColorChange; // INI configurable color change
        public float nLinearFactor; // INI configurable linear factor

        // === SMOOTH G ARC ===
        public float arcSize, arcStep, arcRadius;
        public float arcOffsetX, arcOffsetY;
        public int arcAlpha;

        // === HALFTONE DOTS OUTLINE ===
        public float hfX, hfY, hfSize, hfRot;
        public int hfAlpha;

        // === GEAR INDICATORS ===
        public float indX, indY;
        public float indScale, indSpacing;
        public int indAlpha;

        // === GEAR NUMBER ===
        public float gearX, gearY, gearSize;
        public int gearAlpha;

        // === SPEED DIGITS ===
        public float tSpeedX, tSpeedY;
        public float tSpeedScale, tSpeedSpacing;
        public int speedAlpha; // Base alpha for Speed + Unit
        public float digitWidthRatio; // Condensing factor for the digits

        // === SPEED UNIT ===
        public float unitX, unitY, unitScale;
        public int unitAlpha;

        // === PRECOMPUTED CONSTANTS ===
        public float Px, Py;

        /// <summary>
        /// Reads the value as text, so both "1.5" and "1,5" parse as 1.5 under the invariant
        /// culture, and the default is formatted the same way. Text that still fails yields def;
        /// for example "1,234.5" becomes "1.234.5" and does not parse.
        /// </summary>
        private float GetFloat(ScriptSettings s, string section, string name, float def)
        {
            string str = s.GetValue<string>(section, name, def.ToString(CultureInfo.InvariantCulture)).Replace(",", ".");
            if (float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out float val)) return val;
            return def;
        }

        /// <summary>
        /// Writes with the invariant culture, so the stored text always uses a dot, the form
        /// GetFloat reads back.
        /// </summary>
        private void SetFloat(ScriptSettings s, string section, string name, float val)
        {
            s.SetValue(section, name, val.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Finds the point Px, Py that stays fixed under the rotation by theta = nEndAngle -
        /// nStartAngle degrees that carries the needle start point onto the end point. From E = R(S
        /// - P) + P it follows that (I - R)P = E - RS; inverting I - R gives the two assignments
        /// below. Example: start (1, 0), end (0, 1) and theta 90 give cos 0, sin 1 and v = (0, 0),
        /// so P = (0, 0).
        /// </summary>
        public void UpdatePrecomputes()
        {
            float theta = nEndAngle - nStartAngle;
            // A sweep of 0.1 degree or less is treated as no rotation, and the pivot falls back to
            // the start point.
            if (Math.Abs(theta) > 0.1f)
            {
                float rad = theta * 0.0174532925f;
                float cos = (float)Math.Cos(rad);
                float sin = (float)Math.Sin(rad);
                // den is (1 - cos)² + sin², the determinant of I - R. It is zero only when cos is
                // exactly 1, a full turn, where no unique pivot exists, so the start point is used
                // instead.
                float den = 2f - 2f * cos;
                if (den != 0)
                {
                    // v = E - R·S, the end point minus the start point rotated about the origin.
                    float v_x = nEndX - (nStartX * cos - nStartY * sin);
                    float v_y = nEndY - (nStartX * sin + nStartY * cos);
                    Px = ((1f - cos) * v_x - sin * v_y) / den;
                    Py = (sin * v_x + (1f - cos) * v_y) / den;
                    return;
                }
                Px = nStartX; Py = nStartY;
                return;
            }
            Px = nStartX; Py = nStartY;
        }

        public void Load(ScriptSettings s)
        {
            bgThemeIndex = s.GetValue<int>(Name, "Gauge_ThemeIndex", 0);

            // Global Layout Offset & Scale
            globalOffsetX = GetFloat(s, Name, "Offset_X", -1427f);
            globalOffsetY = GetFloat(s, Name, "Offset_Y", 15f);
            globalScale = GetFloat(s, Name, "Global_Scale", 1.2f);

            // Gauge Background
            gX = GetFloat(s, Name, "Gauge_X", 1650f);
            gY = GetFloat(s, Name, "Gauge_Y", 850f);
            gSize = GetFloat(s, Name, "Gauge_Size", 350f);
            gRot = GetFloat(s, Name, "Gauge_Rot", 0f);
            // Alpha values other than the speed alpha are read without clamping and kept as given.
            gAlpha = s.GetValue<int>(Name, "Gauge_Alpha", 255);

            // Needle
            nStartX = GetFloat(s, Name, "Needle_StartX", 1646f);
            nStartY = GetFloat(s, Name, "Needle_StartY", 843f);
            nEndX = GetFloat(s, Name, "Needle_EndX", 1640f);
            nEndY = GetFloat(s, Name, "Needle_EndY", 852f);
            nSize = GetFloat(s, Name, "Needle_Size", 350f);
            nStartAngle = GetFloat(s, Name, "Needle_StartAngle", -4f);
            nEndAngle = GetFloat(s, Name, "Needle_EndAngle", 208f);
            nTextureRot = GetFloat(s, Name, "Needle_TexRotation", 0f);
            nAlpha = s.GetValue<int>(Name, "Needle_Alpha", 255);
            nColorChange = s.GetValue<bool>(Name, "Needle_ColorChange", true);
            nLinearFactor = GetFloat(s, Name, "Needle_LinearFactor", 1.0f);

            // Smooth G Arc
            arcSize = GetFloat(s, Name, "Arc_Size", 20f);
            arcStep = GetFloat(s, Name, "Arc_Step", 1.5f);
            arcRadius = GetFloat(s, Name, "Arc_Radius", 150f);
            arcOffsetX = GetFloat(s, Name, "Arc_OffsetX", 0f);
            arcOffsetY = GetFloat(s, Name, "Arc_OffsetY", 0f);
            arcAlpha = s.GetValue<int>(Name, "Arc_Alpha", 255);

            // Halftone Dots
            hfX = GetFloat(s, Name, "Halftone_X", 1651f);
            hfY = GetFloat(s, Name, "Halftone_Y", 850f);
            hfSize = GetFloat(s, Name, "Halftone_Size", 355f);
            hfRot = GetFloat(s, Name, "Halftone_Rot", 0f);
            hfAlpha = s.GetValue<int>(Name, "Halftone_Alpha", 255);

            // Gear Indicators
            indX = GetFloat(s, Name, "Indicator_X", 1654f);
            indY = GetFloat(s, Name, "Indicator_Y", 840f);
            indScale = GetFloat(s, Name, "Indicator_Scale", 10f);
            indSpacing = GetFloat(s, Name, "Indicator_Spacing", 0f);
            indAlpha = s.GetValue<int>(Name, "Indicator_Alpha", 255);

            // Gear Number
            gearX = GetFloat(s, Name, "Gear_X", 1652f);
            gearY = GetFloat(s, Name, "Gear_Y", 850f);
            gearSize = GetFloat(s, Name, "Gear_Size", 359f);
            gearAlpha = s.GetValue<int>(Name, "Gear_Alpha", 255);

            // Speed digits
            tSpeedX = GetFloat(s, Name, "Speed_X", 1678f);
            tSpeedY = GetFloat(s, Name, "Speed_Y", 854f);
            tSpeedScale = GetFloat(s, Name, "Speed_Scale", 5.46f);
            tSpeedSpacing = GetFloat(s, Name, "Speed_Spacing", 40f);
            speedAlpha = s.GetValue<int>(Name, "Speed_Alpha", 255);
            digitWidthRatio = GetFloat(s, Name, "Speed_WidthRatio", 0.82f);

            // Speed unit
            unitX = GetFloat(s, Name, "Unit_X", 1650f);
            unitY = GetFloat(s, Name, "Unit_Y", 890f);
            unitScale = GetFloat(s, Name, "Unit_Scale", 1f);
            unitAlpha = s.GetValue<int>(Name, "Unit_Alpha", 255);

            // Only these two values are clamped. The speed alpha is held to 10..255, so 0 becomes
            // 10 and 300 becomes 255, and the speed scale is held to at least 0.1.
            speedAlpha = Math.Max(10, Math.Min(255, speedAlpha));
            tSpeedScale = Math.Max(0.1f, tSpeedScale);

            // Runs last because it needs the needle points and angles read above. Code that edits
            // those fields later must call it again to keep Px and Py in step.
            UpdatePrecomputes();
        }

        /// <summary>
        /// Writes the current field values under the same keys Load reads. Name and the derived Px,
        /// Py are not stored; the pivot is recomputed on the next Load.
        /// </summary>
        public void Save(ScriptSettings s)
        {
            s.SetValue(Name, "Gauge_ThemeIndex", bgThemeIndex);

            // Global Layout Offset & Scale
            SetFloat(s, Name, "Offset_X", globalOffsetX);
            SetFloat(s, Name, "Offset_Y", globalOffsetY);
            SetFloat(s, Name, "Global_Scale", globalScale);

            // Gauge background
            SetFloat(s, Name, "Gauge_X", gX);
            SetFloat(s, Name, "Gauge_Y", gY);
            SetFloat(s, Name, "Gauge_Size", gSize);
            SetFloat(s, Name, "Gauge_Rot", gRot);
            s.SetValue(Name, "Gauge_Alpha", gAlpha);

            // Needle
            SetFloat(s, Name, "Needle_StartX", nStartX);
            SetFloat(s, Name, "Needle_StartY", nStartY);
            SetFloat(s, Name, "Needle_EndX", nEndX);
            SetFloat(s, Name, "Needle_EndY", nEndY);
            SetFloat(s, Name, "Needle_Size", nSize);
            SetFloat(s, Name, "Needle_StartAngle", nStartAngle);
            SetFloat(s, Name, "Needle_EndAngle", nEndAngle);
            SetFloat(s, Name, "Needle_TexRotation", nTextureRot);
            s.SetValue(Name, "Needle_Alpha", nAlpha);
            s.SetValue(Name, "Needle_ColorChange", nColorChange);
            SetFloat(s, Name, "Needle_LinearFactor", nLinearFactor);

            // Smooth G Arc 
            SetFloat(s, Name, "Arc_Size", arcSize);
            SetFloat(s, Name, "Arc_Step", arcStep);
            SetFloat(s, Name, "Arc_Radius", arcRadius);
            SetFloat(s, Name, "Arc_OffsetX", arcOffsetX);
            SetFloat(s, Name, "Arc_OffsetY", arcOffsetY);
            s.SetValue(Name, "Arc_Alpha", arcAlpha);

            // Halftone dots 
            SetFloat(s, Name, "Halftone_X", hfX);
            SetFloat(s, Name, "Halftone_Y", hfY);
            SetFloat(s, Name, "Halftone_Size", hfSize);
            SetFloat(s, Name, "Halftone_Rot", hfRot);
            s.SetValue(Name, "Halftone_Alpha", hfAlpha);

            // Gear Indicators
            SetFloat(s, Name, "Indicator_X", indX);
            SetFloat(s, Name, "Indicator_Y", indY);
            SetFloat(s, Name, "Indicator_Scale", indScale);
            SetFloat(s, Name, "Indicator_Spacing", indSpacing);
            s.SetValue(Name, "Indicator_Alpha", indAlpha);

            // Gear Number 
            SetFloat(s, Name, "Gear_X", gearX);
            SetFloat(s, Name, "Gear_Y", gearY);
            SetFloat(s, Name, "Gear_Size", gearSize);
            s.SetValue(Name, "Gear_Alpha", gearAlpha);

            // Speed digits
            SetFloat(s, Name, "Speed_X", tSpeedX);
            SetFloat(s, Name, "Speed_Y", tSpeedY);
            SetFloat(s, Name, "Speed_Scale", tSpeedScale);
            SetFloat(s, Name, "Speed_Spacing", tSpeedSpacing);
            s.SetValue(Name, "Speed_Alpha", speedAlpha);
            SetFloat(s, Name, "Speed_WidthRatio", digitWidthRatio);

            // Speed unit
            SetFloat(s, Name, "Unit_X", unitX);
            SetFloat(s, Name, "Unit_Y", unitY);
            SetFloat(s, Name, "Unit_Scale", unitScale);
            s.SetValue(Name, "Unit_Alpha", unitAlpha);
        }
    }
}
