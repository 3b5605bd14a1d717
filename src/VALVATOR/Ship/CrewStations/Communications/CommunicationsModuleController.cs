/*
 * Crew station module controller subclass that adds nothing to its base.
 */
using UnityEngine;
using VALVATOR.Config.CrewStations;

namespace VALVATOR.Ship.CrewStations.Communications
{
  public class CommunicationsModuleController : CrewStationModuleController
  {
  }
}
