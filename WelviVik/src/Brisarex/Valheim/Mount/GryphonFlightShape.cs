/*
 * Computes a tucked flight pose for one of four legs from the mount's flight state, with no stored
 * state between calls. Front or back base offsets are blended toward hover, glide and dash
 * targets, moved by a stroke cycle and a turn, and scaled by a blend weight, so a weight of 0
 * gives a zero pose.
 */
using System;

namespace Brisarex.Valheim.Mount
{
    internal static class GryphonFlightShape
    {
        internal struct Leg
        {
            internal float Inward;
            internal float Up;
            internal float Aft;
            internal float Pitch;
            internal float Roll;
            internal float Blend;
        }

        private static float Unit(float v) => Math.Max(0, Math.Min(1, v));
        private static float Mix(float a, float b, float t) => a + (b - a) * Unit(t);
        private static float Smooth(float v)
        {
            v = Unit(v);
            return v * v * (3 - 2 * v);
        }

        internal static Leg EvaluateLeg(int index, float tuck, float glide, float dash, float hover, float power, float strokeCycle, float lateral, float touchdownReach)
        {
            // Indices 0–1 are front legs and 2–3 back legs; even indices get side −1 and odd +1,
            // which mirrors turn and roll.
            bool back = index >= 2;
            float side = (index & 1) == 0 ? -1f : 1f;
            float dashBlend = Smooth(dash);
            // Blend is the larger of tuck and 90% of smoothed dash, faded out as touchdownReach
            // rises: tuck 0.2, dash 1 and no touchdown give 0.9.
            float blend = Unit(Math.Max(tuck, dashBlend * .9f) * (1 - Smooth(touchdownReach)));

            // Phases are offset per leg, back later than front and odd slightly later again, so
            // the legs do not stroke in unison; foot lags stroke by 0.13 of a cycle.
            float cycle = strokeCycle - (back ? .35f : .15f) - ((index & 1) == 0 ? 0 : .073f);
            float stroke = (float)Math.Sin(cycle * Math.PI * 2), foot = (float)Math.Sin((cycle - .13f) * Math.PI * 2);
            // Stroke strength drops with dash, and full glide keeps only 24% of it.
            float power01 = Unit(power) * (1 - dashBlend) * (1 - Unit(glide) * .76f);
            float inwardWork = stroke * power01;
            float turn = side * Math.Max(-1, Math.Min(1, lateral));

            float up = Mix(back ? .4f : .42f, back ? .28f : .34f, hover);
            float aft = Mix(back ? .01f : .18f, back ? -.04f : .1f, hover);
            float inward = Mix(back ? .1f : .12f, back ? .065f : .085f, hover);
            // Each later mix starts from the previous result, so at dash 1 the dash targets
            // replace hover and glide entirely.
            up = Mix(up, back ? .44f : .49f, glide);
            aft = Mix(aft, back ? .03f : .25f, glide);
            inward = Mix(inward, back ? .115f : .145f, glide);
            up = Mix(up, back ? .49f : .56f, dashBlend);
            aft = Mix(aft, back ? -.015f : .3f, dashBlend);
            inward = Mix(inward, back ? .16f : .185f, dashBlend);
            return new Leg
            {
                Blend = blend,
                Inward = blend * (inward - turn * .016f + .01f * inwardWork),
                Up = blend * (up + (back ? .097f : .082f) * inwardWork + turn * .038f),
                Aft = blend * (aft + (back ? .102f : .071f) * foot * power01),
                Pitch = blend * (Mix(Mix(back ? 15f : 32, back ? 27f : 44, glide), back ? 35f : 58, dashBlend) + (back ? 13f : 10) * foot * power01),
                Roll = -side * blend * (Mix(4, 8, dashBlend) + turn * 2)
            };
        }
    }
}
