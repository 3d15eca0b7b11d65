/*
 * Collects laptop battery readings from five WMI queries into one BatteryHealthResult: design and
 * full-charge capacity, charging and plug state with discharge rate, cycle count and charge
 * percent. Each query's loop overwrites the same fields, so with several battery instances the
 * last one returned wins. Health is derived only when both capacities are known. A
 * ManagementException from any query except the cycle-count one ends the reading early and marks
 * the battery absent.
 */
using System;
using System.Management;
using GallaVia.Models;

namespace GallaVia.Services;

/// <summary>
/// Parses Windows WMI battery information:
/// root\wmi BatteryStaticData (DesignedCapacity), BatteryFullChargedCapacity,
/// BatteryStatus (DischargeRate, Charging), BatteryCycleCount, and Win32_Battery.
/// </summary>
public sealed class BatteryService : IBatteryService
{
    public BatteryHealthResult GetBatteryHealth()
    {
        var result = new BatteryHealthResult();

        try
        {
            using var staticSearcher = new ManagementObjectSearcher(
                "root\\wmi", "SELECT DesignedCapacity FROM BatteryStaticData");
            foreach (ManagementObject mo in staticSearcher.Get())
            {
                result.DesignCapacityMwh = Convert.ToInt32(mo["DesignedCapacity"]);
                // Presence is set only when the query returns an instance; the Win32_Battery loop
                // below also sets it, so either source is enough.
                result.BatteryPresent = true;
            }

            using var fullSearcher = new ManagementObjectSearcher(
                "root\\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity");
            foreach (ManagementObject mo in fullSearcher.Get())
            {
                result.FullChargeCapacityMwh = Convert.ToInt32(mo["FullChargedCapacity"]);
            }

            using var statusSearcher = new ManagementObjectSearcher(
                "root\\wmi", "SELECT Charging, DischargeRate, PowerOnline FROM BatteryStatus");
            foreach (ManagementObject mo in statusSearcher.Get())
            {
                result.IsCharging = Convert.ToBoolean(mo["Charging"]);
                result.IsPluggedIn = Convert.ToBoolean(mo["PowerOnline"]);

                // The reading is divided by 1000 and rounded to one decimal, so 12345 becomes
                // 12.3.
                var dischargeMilliwatts = Convert.ToUInt32(mo["DischargeRate"]);
                result.DischargeRateWatts = Math.Round(dischargeMilliwatts / 1000.0, 1);
            }

            // Cycle count comes from a separate WMI class (BatteryCycleCount),
            // not BatteryStatus. Fails quietly on systems without it.
            try
            {
                using var cycleSearcher = new ManagementObjectSearcher(
                    "root\\wmi", "SELECT CycleCount FROM BatteryCycleCount");
                foreach (ManagementObject mo in cycleSearcher.Get())
                {
                    result.CycleCount = Convert.ToInt32(mo["CycleCount"]);
                }
            }
            catch (ManagementException)
            {
                // Some systems/drivers don't expose a cycle count — leave it null.
            }

            // No scope is given, so this query runs in the default root\cimv2 namespace instead of
            // root\wmi.
            using var wmiSearcher = new ManagementObjectSearcher(
                "SELECT EstimatedChargeRemaining FROM Win32_Battery");
            foreach (ManagementObject mo in wmiSearcher.Get())
            {
                result.CurrentChargePercent = Convert.ToInt32(mo["EstimatedChargeRemaining"]);
                result.BatteryPresent = true;
            }

            // Both capacities must be positive to avoid dividing by zero; otherwise HealthPercent
            // is left unset. For example, 45000 full over 50000 design gives 90.0.
            if (result.DesignCapacityMwh > 0 && result.FullChargeCapacityMwh > 0)
            {
                result.HealthPercent = Math.Round(
                    (double)result.FullChargeCapacityMwh / result.DesignCapacityMwh * 100.0, 1);
            }
        }
        catch (ManagementException)
        {
            // Fields filled before the failing query keep their values; only presence is cleared.
            result.BatteryPresent = false;
        }

        return result;
    }
}

public interface IBatteryService
{
    BatteryHealthResult GetBatteryHealth();
}
