/*
 * General event with a Pid, an identifier, an integer type and an arbitrary payload. In ToString a
 * null Data prints as empty.
 */
using UnityEngine;

namespace lanralia.pelletor.module
{
    public class CustomEvent : EventBase
    {
        public string Pid;
        public string Ident;
        public int Type;
        public object Data;
        
        public override string ToString()
        {
            return $"CustomEvent EventId:{EventId} PId:{Pid} Ident:{Ident} Type:{Type} Data:{Data}";
        }
    }
}
