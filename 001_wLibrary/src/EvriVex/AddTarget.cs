/*
 * Adds an iSCSI target and logs in to it through one command script on a background task, with
 * automatic volume mounting turned off by `mountvol /n`. The same task then polls the physical
 * drives until a disk with the expected model string appears. It gives each of that disk's volumes
 * that has no drive letter the first free letter from P to Z, then turns automatic mounting back
 * on. The static fields hold the last accepted target, so a repeated call with the same pair does
 * nothing.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using wLibrary;

namespace EvriVex
{
    public class AddTarget
    {
        public static string targetName;
        public static string targetPortalAddress;

        // Target names and portal addresses are pasted into a command line, so only plain characters are allowed
        private static bool isSafeArgument(string value)
        {
            return value != null && Regex.IsMatch(value, @"^[A-Za-z0-9.:\-_\[\]]+$");
        }

        public static void add(string targetName, string targetPortalAddress)
        {
            // A repeat of the last accepted pair returns here, even while the earlier task is
            // still polling; input rejected below never updates the fields.
            if (AddTarget.targetName == targetName && AddTarget.targetPortalAddress == targetPortalAddress)
            {
                return;
            }
            if (!isSafeArgument(targetName) || !isSafeArgument(targetPortalAddress))
            {
                wLogger.log("Invalid iSCSI target.");
                return;
            }
            // Stored before the background work starts, so the guard above already blocks a second
            // call with the same pair during polling.
            AddTarget.targetName = targetName;
            AddTarget.targetPortalAddress = targetPortalAddress;
            wLogger.log("Adding an iSCSI target... " + targetName + " " + targetPortalAddress);
            Task.Run(() =>
            {
                wRunCommand.run(
                    "net start msiscsi\r\n" +
                    "mountvol /n\r\n" +
                    $"iscsicli QAddTarget {targetName} {targetPortalAddress}\r\n" +
                    $"iscsicli QLoginTarget {targetName}\r\n");

                // Polls once a second until a disk whose model contains "SYRAVAN Personal" appears.
                // With no such disk this loop never ends.
                while (true)
                {
                    bool isFound = false;
                    // Reset on each polling pass but shared by all partitions in that pass; if P
                    // is taken by one volume, the next volume starts at Q.
                    char volumeMountName = 'P';    // P:\ ~ Z:\

                    App.physicalDrives = wDiskInfo.getPhysicalDrives();
                    foreach (var physicalDrive in App.physicalDrives)
                    {
                        if (physicalDrive.model?.Contains("SYRAVAN Personal") != true)
                        {
                            continue;
                        }
                        isFound = true;

                        foreach (var partition in physicalDrive.partitions)
                        {
                            if (partition.volume == null)
                            {
                                continue;
                            }

                            while (true)
                            {
                                // A volume that already has a DOS name keeps it and is left alone.
                                if (partition.volume.dosNames.Count > 0)
                                {
                                    break;
                                }
                                // Stops after Z, so P through Z are tried.
                                if (volumeMountName > 'Z')
                                {
                                    break;
                                }
                                // The post-increment passes the current letter and then advances,
                                // so on success the letter used is volumeMountName - 1, as logged;
                                // on failure the next letter is tried.
                                if (wDiskInfo.SetVolumeMountPointW($@"{volumeMountName++}:\", partition.volume.volumeName))
                                {
                                    wLogger.log($"Volume is mounted. ({partition.volume.volumeName}) -> ({(char)(volumeMountName - 1)}:)");
                                    break;
                                }
                            }
                        }
                    }

                    // One matching disk is enough to end polling, even if none of its partitions
                    // received a letter.
                    if (isFound)
                    {
                        break;
                    }

                    System.Threading.Thread.Sleep(1000);
                }

                wRunCommand.run("mountvol /e\r\n");
            });
        }
    }
}
