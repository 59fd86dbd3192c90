// Plain stand-in for the host game's items, which cannot be had here: item drops, item data and
// inventories.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
        }
    }
}

public class Inventory
{
}

public class InventoryGui : MonoBehaviour
{
}
