using UnityEngine;

public class DropShadow : MonoBehaviour
{
}
