/*
 * Event naming the collider that raised it. ToString labels CollId as PoiId.
 */
using UnityEngine;

namespace lanralia.pelletor.module
{
   public class CollEvent : EventBase
   {
        public string CollId;

        public override string ToString()
        {
            return "CollEvent EventId:" + EventId +" PoiId:"+CollId;
        }
   }
}
