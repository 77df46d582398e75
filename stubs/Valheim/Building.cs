// Stand-in for Valheim's building (Piece): pieces with their build requirements.
using System;
using UnityEngine;

public class Piece : MonoBehaviour {
    [Serializable]
    public class Requirement {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
}
