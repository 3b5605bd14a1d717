/*
 * Asks for a weapon by id; the callback receives a Weapon or null.
 */
using System;
using deVoid.Utils;

namespace VALVATOR.Weapons
{
    public class RequestWeaponSignal : ASignal<string, Action<Weapon>> {}
}
