using Steamworks;
using UnityEngine;
