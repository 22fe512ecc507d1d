using System;
using System.Collections.Generic;

namespace Briledex.Server;

/// <summary>
///     Насыпь под путь: где земля ниже заданной высоты, путь поднимается
///     до неё, а от поднятого места в обе стороны идёт откос, который на
///     каждом шаге опускается на долю длины шага.
/// </summary>
internal static class Causeway
{
    /// <summary>
    ///     Где подъём меньше этого, насыпи нет.
    /// </summary>
    private const float Least = 0.05f;

    /// <summary>
    ///     Кусок пути с насыпью: индексы первой и последней клетки.
    /// </summary>
    internal struct Stretch
    {
        /// <summary>
        /// Both ends are inclusive.
        /// </summary>
        internal int First, Last;
    }

    /// <summary>
    ///     Высоты пути: не ниже земли, а где земля ниже <paramref name="floor"/> —
    ///     не ниже <paramref name="floor"/>, с откосами по краям при положительном
    ///     <paramref name="step"/>. <value>null</value> — земля нигде не ниже, поднимать нечего.
    /// </summary>
    internal static float[] Raise(IList<float> ground, float step, float floor)
    {
        // A step of 0 or less gives flat raises with no slopes; ground at or above the floor is
        // never lowered.
        int count = ground.Count;
        float[] raised = new float[count];

        bool lifted = false;
        for (int i = 0; i < count; i++)
        {
            // Земля не ниже пути — насыпь тут не нужна.
            raised[i] = float.MinValue;

            if (ground[i] >= floor)
                continue;

            raised[i] = floor;
            lifted = true;
        }

        if (!lifted)
            return null;

        // Откосы: от каждого поднятого места высота спадает на 0,35 шага
        // за клетку — сначала вперёд, потом назад.
        if (step > 0f)
        {
            // Example: step 2 gives ease 0.7, so floor 10 becomes 9.3, then 8.6 on the neighbours,
            // until it meets higher ground.
            float ease = 0.35f * step;
            // The forward pass then the backward pass give each cell the highest slope coming from
            // either side.
            for (int i = 1; i < count; i++)
            {
                if (raised[i - 1] > float.MinValue)
                    raised[i] = Math.Max(raised[i], raised[i - 1] - ease);
            }

            for (int i = count - 2; i >= 0; i--)
            {
                if (raised[i + 1] > float.MinValue)
                    raised[i] = Math.Max(raised[i], raised[i + 1] - ease);
            }
        }

        float[] path = new float[count];
        for (int i = 0; i < count; i++)
            path[i] = Math.Max(ground[i], raised[i]);

        return path;
    }

    /// <summary>
    ///     Подряд идущие места с насыпью, с запасом в клетку по обе стороны;
    ///     соседние и перекрывшиеся куски сливаются в один.
    /// </summary>
    internal static List<Stretch> Spans(IList<float> ground, IList<float> raised)
    {
        // Uses the shorter of the two lists, so mismatched lengths are cut, not an error.
        List<Stretch> spans = new List<Stretch>();

        int count = Math.Min(ground.Count, raised.Count);
        int at = 0;
        while (at < count)
        {
            // Lifts under Least (0.05) do not count, so rounding noise starts no span.
            if (raised[at] - ground[at] < Least)
            {
                at++;
                continue;
            }

            int first = at;
            while (at + 1 < count && raised[at + 1] - ground[at + 1] >= Least)
                at++;

            int last = at;
            at++;

            // По клетке с каждой стороны, чтобы края насыпи сходились с землёй.
            first = Math.Max(0, first - 1);
            last = Math.Min(count - 1, last + 1);

            // Spans that touch or overlap after padding merge; for example 2..5 and 6..9 become
            // 2..9.
            if (spans.Count > 0 && first <= spans[spans.Count - 1].Last + 1)
            {
                Stretch merged = spans[spans.Count - 1];
                merged.Last = last;
                spans[spans.Count - 1] = merged;
            }
            else
            {
                spans.Add(new Stretch { First = first, Last = last });
            }
        }

        return spans;
    }
}
