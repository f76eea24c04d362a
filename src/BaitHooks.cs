/*
 * Holds per-bait state on the bait's GameObject: extra items and an attach counter, fetched or
 * created by Of and cleaned by Prune.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HtfExpanded
{
    public sealed class BaitHooks : MonoBehaviour
    {
        public readonly List<Item> Extra = new List<Item>();
        public int LocalAttachCount;

        public static BaitHooks Of(Bait bait)
        {
            if (bait == null) return null;
            BaitHooks h = bait.GetComponent<BaitHooks>();
            return h != null ? h : bait.gameObject.AddComponent<BaitHooks>();
        }

        public void Prune()
        {
            // Iterates backward so RemoveAt never skips the entry that follows a removed one.
            for (int i = Extra.Count - 1; i >= 0; i--)
                if (Extra[i] == null) Extra.RemoveAt(i);
        }
    }
}
