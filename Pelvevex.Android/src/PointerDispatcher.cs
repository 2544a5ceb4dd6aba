/*
 * Turns Android touch events into down, move and up calls on a pointer handler, keyed by pointer
 * id. The list of tracked ids is the state carried between events. Down adds ids not yet tracked,
 * up and cancel remove tracked ids and tell the handler whether the gesture was accepted, and move
 * reports every pointer in the event. Other actions are marked unhandled so Android can pass them
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Android.Views;

namespace Pelvevex.Android
{
    class PointerDispatcher
    {
        private readonly List<int> currentPointerIds = new List<int>();
        private readonly IPointerHandler handler;
        private readonly View receiver;
        /// <summary>
        /// Set while PointerUp calls run, so an up event raised during them is ignored.
        /// </summary>
        private bool isHandlingUpEvent;

        public PointerDispatcher(IPointerHandler handler, View eventSource, View eventReceiver = null)
        {
            this.handler = handler;
            receiver = eventReceiver ?? eventSource;
            eventSource.Touch += View_OnTouchEvent;
        }
        public void View_OnTouchEvent(object sender, View.TouchEventArgs args)
        {
            // Lazily yields the id of each pointer in the event, by index; for example, pointers
            // with ids 0 and 2 give 0, 2.
            var currentPointerMap = Enumerable.Range(0, args.Event.PointerCount)
                .Select(args.Event.GetPointerId);

            // Masked, so that an action of any pointer index matches its case.
            switch (args.Event.ActionMasked)
            {
                case MotionEventActions.Down:
                case MotionEventActions.PointerDown:
                case MotionEventActions.Pointer2Down:
                case MotionEventActions.Pointer3Down:
                    // Only untracked ids are reported, so when a second finger lands (ids 0 and 1,
                    // with 0 already tracked) just id 1 gets PointerDown. ToList takes a snapshot
                    // before Add changes the list.
                    foreach (var newPointerId in currentPointerMap.Except(currentPointerIds).ToList())
                    {
                        // The index is looked up from the id because indices shift as pointers
                        // come and go.
                        var pointerIndex = args.Event.FindPointerIndex(newPointerId);
                        var point = new SKPoint(args.Event.GetX(pointerIndex), args.Event.GetY(pointerIndex));
                        currentPointerIds.Add(newPointerId);
                        handler.PointerDown(newPointerId,
                            point,
                            GetMouseButton(args.Event.ButtonState),
                            args.Event.GetToolType(pointerIndex) == MotionEventToolType.Eraser,
                            args.Event.GetPressure(pointerIndex));
                    }
                    break;

                case MotionEventActions.Up:
                case MotionEventActions.Cancel:
                case MotionEventActions.PointerUp:
                case MotionEventActions.Pointer2Up:
                case MotionEventActions.Pointer3Up:
                    if (!isHandlingUpEvent) // Prevent re-entrancy
                    {
                        isHandlingUpEvent = true;
                        // A pointer up ends only the lifted pointer; up and cancel end them all.
                        var endedPointerIds = args.Event.ActionMasked == MotionEventActions.PointerUp ?
                            new[] { args.Event.GetPointerId(args.Event.ActionIndex) } : currentPointerMap;
                        // Intersect limits this to tracked ids, so a pointer never reported down
                        // gets no PointerUp. ToList copies the ids before Remove changes the list.
                        foreach (var removedPointerId in currentPointerIds.Intersect(endedPointerIds).ToList())
                        {
                            // A cancelled gesture is discarded rather than accepted.
                            handler.PointerUp(removedPointerId, args.Event.ActionMasked != MotionEventActions.Cancel);
                            currentPointerIds.Remove(removedPointerId);
                        }
                        isHandlingUpEvent = false;
                    }
                    break;

                case MotionEventActions.Move:
                    // A move event carries every pointer still down, so each one is reported with
                    // its current position and pressure.
                    for (int i = 0; i < args.Event.PointerCount; i++)
                    {
                        handler.PointerMove(args.Event.GetPointerId(i),
                            new SKPoint(args.Event.GetX(i), args.Event.GetY(i)),
                            args.Event.GetPressure(i));
                    }
                    break;

                default:
                    // Returning unhandled lets other listeners or the view's own touch handling
                    // receive the event.
                    args.Handled = false;
                    return;
            }
            args.Handled = true;
        }
        /// <summary>
        /// Picks a single button in the order primary, secondary, tertiary; for example, primary
        /// plus secondary gives Left.
        /// </summary>
        private static MouseButton GetMouseButton(MotionEventButtonState buttonState)
        {
            if (buttonState.HasFlag(MotionEventButtonState.Primary))
                return MouseButton.Left;

            if (buttonState.HasFlag(MotionEventButtonState.Secondary))
                return MouseButton.Right;

            if (buttonState.HasFlag(MotionEventButtonState.Tertiary))
                return MouseButton.Middle;

            return MouseButton.None;
        }
    }
}
