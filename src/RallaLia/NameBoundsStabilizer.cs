using System;
using System.Collections.Generic;
using System.Drawing;
using RallaLia.Party;

namespace RallaLia;

public sealed class NameBoundsStabilizer
{
    private const float EmaAlpha = 0.4f;
    private const int JumpThresholdPx = 8;

    private sealed class SlotTrack
    {
        public Rectangle? Confirmed { get; private set; }
        private Rectangle? _pending;
        private int _pendingCount;

        private float _left, _top, _right, _bottom;

        public Rectangle Observe(Rectangle next, int confirmFrames)
        {
            if (Confirmed is null)
            {
                Accept(next);
                return next;
            }

            // Similarity compares left, top, width and height, each within 8 px.
            if (IsSimilar(Confirmed.Value, next, JumpThresholdPx))
            {
                // A frame near the confirmed box discards any pending jump, so a move must persist
                // without interruption to be confirmed.
                _pending = null;
                _pendingCount = 0;
                Blend(next);
                Confirmed = FromEma();
                return Confirmed.Value;
            }

            if (_pending is { } pending && IsSimilar(pending, next, JumpThresholdPx))
            {
                _pendingCount++;
                BlendPending(next);
            }
            else
            {
                _pending = next;
                _pendingCount = 1;
            }

            // A jump is adopted only after confirmFrames consecutive samples that agree with each
            // other. Accept then snaps the average to the new rectangle rather than easing toward
            // it.
            if (_pendingCount >= confirmFrames && _pending is { } p)
            {
                Accept(p);
                _pending = null;
                _pendingCount = 0;
            }

            return Confirmed.Value;
        }

        private void Accept(Rectangle rect)
        {
            Confirmed = rect;
            _left = rect.Left;
            _top = rect.Top;
            _right = rect.Right;
            _bottom = rect.Bottom;
        }

        private void Blend(Rectangle next)
        {
            _left = Lerp(_left, next.Left);
            _top = Lerp(_top, next.Top);
            _right = Lerp(_right, next.Right);
            _bottom = Lerp(_bottom, next.Bottom);
        }

        private void BlendPending(Rectangle next)
        {
            // Keep the newest pending sample while confirmation is building.
            _pending = next;
        }

        private Rectangle FromEma()
        {
            int left = (int)Math.Round(_left);
            int top = (int)Math.Round(_top);
            int right = (int)Math.Round(_right);
            int bottom = (int)Math.Round(_bottom);
            // Rounding can collapse the box, so width and height are kept at least 1 px.
            if (right <= left)
                right = left + 1;
            if (bottom <= top)
                bottom = top + 1;
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        /// <summary>
        /// Example: current 100, target 110 gives 100 + 10 * 0.4 = 104.
        /// </summary>
        private static float Lerp(float current, float target) =>
            current + (target - current) * EmaAlpha;

        private static bool IsSimilar(Rectangle a, Rectangle b, int threshold) =>
            Math.Abs(a.Left - b.Left) <= threshold &&
            Math.Abs(a.Top - b.Top) <= threshold &&
            Math.Abs(a.Width - b.Width) <= threshold &&
            Math.Abs(a.Height - b.Height) <= threshold;
    }

    private readonly List<SlotTrack> _tracks = new();

    public IReadOnlyList<PartySlot> Update(
        IReadOnlyList<PartySlot> slots,
        int confirmFrames = 2)
    {
        // With 1, any jump is confirmed on its first frame.
        confirmFrames = Math.Max(1, confirmFrames);

        while (_tracks.Count < slots.Count)
            _tracks.Add(new SlotTrack());
        // Tracks are matched to slots by index.
        if (_tracks.Count > slots.Count)
            _tracks.RemoveRange(slots.Count, _tracks.Count - slots.Count);

        var stabilized = new PartySlot[slots.Count];
        for (var i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            if (!slot.CanReadName)
            {
                // A fresh track means the next readable frame is accepted as is.
                _tracks[i] = new SlotTrack();
                stabilized[i] = slot;
                continue;
            }

            var confirmed = _tracks[i].Observe(slot.NameBounds, confirmFrames);
            stabilized[i] = slot with
            {
                Bounds = BoundsForName(slot.Bounds, confirmed),
                NameBounds = confirmed,
            };
        }

        return stabilized;
    }

    public void Reset() => _tracks.Clear();

    private static Rectangle BoundsForName(Rectangle slotBounds, Rectangle nameBounds)
    {
        // Top is kept between 24 px above the slot and one pixel above its bottom. Example: slot
        // 50..80 with name top 20 gives 26.
        var top = Math.Clamp(nameBounds.Top, slotBounds.Top - 24, slotBounds.Bottom - 1);
        return Rectangle.FromLTRB(
            slotBounds.Left,
            top,
            slotBounds.Right,
            slotBounds.Bottom);
    }
}
