/*
 * Decides whether a time-limited demo has expired or will expire soon by comparing the local date
 * with a configured date held as a yyyyMMdd integer. With the demo flag off, both checks return
 * false.
 */
using System;
using UnityEngine;

namespace VALVATOR.Setup
{
    public class LicenseManager : MonoBehaviour
    {
        [SerializeField] private bool limitedTimeDemo;
        [SerializeField] private int demoExpirationDate = 21990101;
        [SerializeField] private int showWarningWithinDays = 30;

        public bool IsLicenseExpired()
        {
            if (!limitedTimeDemo) return false;
            // A later day always gives a larger yyyyMMdd number, so integer comparison works; the
            // expiration day itself still counts as valid.
            return int.Parse(DateTime.Now.ToString("yyyyMMdd")) > demoExpirationDate;
        }

        public bool IsExpiringSoon()
        {
            if (!limitedTimeDemo) return false;
            if (IsLicenseExpired()) return false;
            
            DateTime today = DateTime.Now;
            DateTime expirationDate = DateTime.ParseExact(demoExpirationDate.ToString(), "yyyyMMdd", null);
            
            // Measured from now to the start of the expiration day, so TotalDays is fractional and
            // falls to zero or below on that final day.
            var difference = expirationDate - today;
            return difference.TotalDays <= showWarningWithinDays;
        }
    }
}
