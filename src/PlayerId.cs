/*
 * Player slots One to Eight, with underlying values 0 to 7.
 */
using UnityEngine;
using System;
using Object = UnityEngine.Object;


public enum PlayerId
{
  One, 
  Two,
	Three,
	Four,
	Five,
	Six,
	Seven,
	Eight
}
