using UnityEngine;
using TouchScript.Windows;

#pragma warning disable 0612,414 // 'does not override a method from its base class' for PreLoaded stuff.
