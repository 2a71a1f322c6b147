/*
 * Event that records which button key was involved and what kind of button event occurred.
 */
using UnityEngine;

namespace lanralia.pelletor.module
{
    public class ButtonEvent : EventBase
    {
        public ButtonKeyCode KeyCode;
        public ButtonEventType EventType;
    }
}
