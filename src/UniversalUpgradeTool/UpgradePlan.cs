/*
 * Builds and runs an ordered list of firmware upgrade steps for one connected clock. `develop`
 * reads the device's reported versions and picks sections from a firmware archive by numeric id,
 * chosen by connection protocol and device type. It queues file sends, pauses and reboots, and
 * records a readable summary and the total byte count. `execute` then walks the list over an open
 * connection, with retries, cancellation and a reconnect and re-login after each network reboot.
 * `execute` reuses the target and archive kept by the last `develop` call, so `develop` must run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Linq;
using System.Windows.Forms;

namespace UniversalUpgradeTool
{
	/// <summary>
	/// The plan is itself the step list, so `Count`, indexing and `Add` act directly on the queued
	/// steps; `develop` clears it before each rebuild.
	/// </summary>
	class UpgradePlan : List<UpgradeStep>
	{
        /// <summary>
        /// Connection info from the last `develop` call, used there to build the target
        /// description.
        /// </summary>
        private Comms.ClockConnectionInfo target;
        /// <summary>
        /// Archive kept from `develop` so that a re-plan step inside `execute` can call `develop`
        /// again with the same firmware.
        /// </summary>
        private Archive.TekArchive firmwareSet;
        /// <summary>
        /// Display text for the target, such as "name (unitName/serial)", with "&lt;NoSerial&gt;"
        /// standing in for a null serial.
        /// </summary>
        public string targetDescription;
        /// <summary>
        /// Comma-separated summary of the versions to be installed; `execute` passes it to the
        /// status window before each run.
        /// </summary>
        public string newVersions;
        /// <summary>
        /// Sum of payload lengths queued by `develop`, also passed to the status window. Some steps
        /// send the same payload twice and count it twice.
        /// </summary>
        public int totalDataSize;
        /// <summary>
        /// Form used to marshal the re-login dialog onto the UI thread during reboots in `execute`.
        /// </summary>
        private Form parent;
        private string username;
        /// <summary>
        /// Passwords are copied into the login form after a reboot. They are set only through the
        /// properties below, and nothing here checks them.
        /// </summary>
        private string authPass;
        private string privPass;

        public string AuthPass { get { return authPass; } set { authPass = value; } }
        public string PrivPass { get { return privPass; } set { privPass = value; } }
        public string UserName { get { return username; } set { username = value; } }

        /// <summary>
        /// `develop` must still run before `execute`, because the target and archive are null until
        /// then.
        /// </summary>
        public UpgradePlan(Form parent)
        {
            this.parent = parent;
        }


		/// <summary>
		/// Returns true when at least one step was queued. With `force` set, version checks pass
		/// and every matching archive section is queued. Some steps are queued with no version
		/// check at all. Calling it again discards the previous plan and resets the size total.
		/// </summary>
		public bool develop(Comms.ClockConnectionInfo info, Archive.TekArchive firmwareSet, bool force)
		{
			this.Clear();
			this.totalDataSize = 0;

			// Splits the model string into device type, sub-device and packed numeric versions.
			// Every "newer than" test below compares against these fields.
			var netInfo = new Comms.ClockConnectionInfo.NewVersionBreakdown(info.Model);

			this.target = info;
			this.firmwareSet = firmwareSet;

			// The display name defaults to the enum name. The three checks below swap in a fixed
			// label when the model string carries the marker being tested.
			string deviceName = netInfo.device.ToString();

			if(netInfo.device == Comms.ClockConnectionInfo.ModelType.MULTISYNC)
			{
				if(info.Model.ToUpper().Contains("ALVOLIO"))
				{
					deviceName = "Compact GMC";
				}
			}
			else if(netInfo.device == Comms.ClockConnectionInfo.ModelType.TCG01G)
			{
				if(info.Model.ToUpper().Contains("ALVOLIO"))
				{
					deviceName = "Universal GMC";
				}
			}
			else if(netInfo.device == Comms.ClockConnectionInfo.ModelType.NTS03G)
			{
				if (info.Model.ToUpper().Contains("ALVOLIO"))
				{
					deviceName = "Plus GMC";
				}
			}

            // A null or empty unit name drops the name part, giving "device (serial)" instead of
            // "device (name/serial)".
            if (target.Name != null && target.Name.Length > 0)
            {
                targetDescription = string.Format("{0} ({1}/{2})", deviceName, target.Name, target.ModuleSerial != null ? target.ModuleSerial : "<NoSerial>");
            }
            else
            {
                targetDescription = string.Format("{0} ({1})", deviceName, target.ModuleSerial != null ? target.ModuleSerial : "<NoSerial>");
            }

			// Local builder for the summary, copied into the field at the end. A ", " separator is
			// added whenever the plan already holds steps, not whenever the summary already has
			// text.
			var newVersions = new StringBuilder();

			Archive.TekArchive.Section item = null;

			// Protocols not listed here fall through untouched, so the plan stays empty and
			// `develop` returns false.
			switch (info.Protocol)
			{
				// Serial tester path. Section 26 is tried first, and sections 25 and 24 are
				// considered only when section 26 queued nothing. One reboot closes the plan if
				// anything was queued.
				case Comms.ClockConnectionInfo.ProtocolSerialBT: // irigb
				{
					item = firmwareSet.Get(26); // tester
					if(item != null)
					{
						uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);
						if(force || (newVer > netInfo.netVersion))
						{
							newVersions.AppendFormat("{0}Tester v{1}", this.Count > 0 ? ", " : "", item.version);

							this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade tester", "full", item.data));
							this.totalDataSize += item.data.Length;
						}
					}
					// The summary is still empty here only when section 26 was missing or not
					// newer. Only then are the other tester image and its loader checked.
					if(newVersions.Length == 0)
					{
						item = firmwareSet.Get(25); // mainline tester
						if(item != null)
						{
							uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);
							if(force || (newVer > netInfo.netVersion))
							{
								newVersions.AppendFormat("{0}Tester v{1}", this.Count > 0 ? ", " : "", item.version);

								this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade tester", "mainline", item.data));
								this.totalDataSize += item.data.Length;
							}
						}
						item = firmwareSet.Get(24); // loader for tester
						if(item != null)
						{
							uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);
							if(force || (newVer > netInfo.loaderVersion))
							{
								newVersions.AppendFormat("{0}Loader v{1}", this.Count > 0 ? ", " : "", item.version);

								this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade loader", "loader", item.data));
								this.totalDataSize += item.data.Length;
							}
						}
					}
					// One reboot follows all tester sends, so the device restarts once whichever
					// files were queued.
					if(newVersions.Length > 0)
					{
						this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", null, null));
					}
					break;
				}
				// Older network protocols: loader first, then network module, then an optional
				// host clock image. Steps are queued in that order.
				case Comms.ClockConnectionInfo.ProtocolNetworkV1: // TIC
				case Comms.ClockConnectionInfo.ProtocolNetworkV2: // TAC02G
				case Comms.ClockConnectionInfo.ProtocolBootLoader: // Universal485 (TCG01G)
				case Comms.ClockConnectionInfo.ProtocolBootLoader2:
				{
					uint currentNetVer = netInfo.netVersion;

					// `currentNetVer` starts as the running network version and is raised below if
					// a new network module is queued, so the clock check can see the planned
					// version.
					item = firmwareSet.Get(5); // loader
					if(item != null)
					{
						uint loaderNeeds = 0;
						uint thisLoaderVersion = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);
						
						// A loader version with any bits in the 0x00ff0000 byte is treated as
						// 0x01000000. For example, 0x01020000 becomes 0x01000000 and 0x03000000 is
						// kept as it is.
						if((thisLoaderVersion & 0x00ff0000) > 0)
						{
							//this is a different case
							thisLoaderVersion = 0x01000000; //mimic how xctl build not set version.
						}

						// `loaderNeeds` stays 0 for the network V1 and first bootloader protocols,
						// so any loader whose adjusted version is above 0 is queued there.
						if(info.Protocol == Comms.ClockConnectionInfo.ProtocolBootLoader2) // native 485 (TCG01E/G)
						{
							loaderNeeds = netInfo.netVersion;
						}
						else if(info.Protocol == Comms.ClockConnectionInfo.ProtocolNetworkV2) // TAC02G
						{
							// Maps the running network version to a minimum loader value. For
							// example, netVersion 0x02200000 fails the first test and passes the
							// second, giving 0x01000000, so an archive loader of 0x02000000 would
							// be queued.
							if(netInfo.netVersion < 0x021F0000)
							{
								loaderNeeds = 0;
							}
							else if(netInfo.netVersion < 0x02210000)
							{
								loaderNeeds = 0x01000000;
							}
							else if(netInfo.netVersion < 0x02220000)
							{
								loaderNeeds = 0x02000000;
							}
							else if(netInfo.netVersion < 0x02276203)
							{
								loaderNeeds = 0x03000000;
							}
							else if(netInfo.netVersion < 0x02276206)
							{
								loaderNeeds = 0x04000000;
							}
							else
							{
								loaderNeeds = 0x05000000;
							}
						}

						// A strict greater-than test, so a loader equal to `loaderNeeds` is
						// skipped unless forced.
						if(force || thisLoaderVersion > loaderNeeds)
						{
							newVersions.AppendFormat("Loader v{0}", item.version);

							if(item != null)
							{
								this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade network loader", "loader", item.data));
								this.totalDataSize += item.data.Length;
							}
						}
					}

					// The network module is queued unconditionally when any step (here only a
					// loader) is already queued or the protocol is bootloader 2. Otherwise it
					// needs a newer version.
					item = firmwareSet.Get(3); // network module
					if(item != null)
					{
						uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);

						// Queuing a network step moves `currentNetVer` to the archive version. For
						// example, a running 0x02100000 with an archive 0x02200000 lifts it past
						// the 0x02180000 test below.
						if(force || this.Count > 0 || info.Protocol == Comms.ClockConnectionInfo.ProtocolBootLoader2 || (newVer > netInfo.netVersion))
						{
							currentNetVer = newVer;

							newVersions.AppendFormat("{0}Net Module v{1}", this.Count > 0 ? ", " : "", item.version);

							this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade network module", "rcm", item.data));
							this.totalDataSize += item.data.Length;
						}
					}

					if (netInfo.hostVerString != null)
					{
						// The clock image is considered when the model names TCG, the (possibly
						// planned) network version is above 0x02180000 and there is no sub-device,
						// or when the host version string starts with 'G'.
						if ((info.Model.ToUpper().Contains("TCG") && currentNetVer > 0x02180000 && netInfo.subDevice == 0) || (netInfo.hostVerString[0] == 'G'))
						{
							Archive.TekArchive.Section clock = null;
							int clockLen = 0;
							byte[] clockData = null;
							string clockVerString = "";

							//the only way to differentiate TCG vs XF is to rely on the hostVerString
							char baseType = netInfo.hostVerString[0];
							// The first character of the host version string selects the image
							// family. Any other character leaves `clockData` null, so no clock
							// step is added.
							switch(baseType)
							{
								// No version test in this case: whichever of sections 13 and 16
								// exist are merged by `combine_tcg_firmware`. The summary version
								// and byte count come from the clock section, or from the loader
								// when the clock is missing.
								case 'E':
								{
									clock = firmwareSet.Get(13); // tcg01e clock
									var loader = firmwareSet.Get(16); // tcg01g loader

									if (clock != null || loader != null)
									{
										if (clock != null)
										{
											clockVerString = clock.version;
											clockLen = clock.data.Length;
										}
										else
										{
											clockVerString = loader.version;
											clockLen = loader.data.Length;
										}

										// The byte total below adds only `clockLen`, the length of
										// one section, not the length of the merged payload.
										clockData = Comms.ClockConnectionRCM.combine_tcg_firmware(loader != null ? loader.data : null, clock != null ? clock.data : null);
									}
									break;
								}
								case 'F':
								{
									clock = firmwareSet.Get(14); // xf clock
									// Only this case compares against the running host version.
									// The other cases queue their image whenever the section
									// exists.
									if (clock != null && (force || (Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(clock.version) > netInfo.hostVersion)))
									{
										clockVerString = clock.version;
										clockLen = clock.data.Length;
										clockData = clock.data;
									}
									break;
								}
								case 'G':
								{
									// For 'G' hosts the second character picks the route. '1'
									// defers to the loader version string's first letter ('F'
									// sends section 14 as is, 'E' wraps section 16 as the loader
									// half), and '0' wraps section 13 as the clock half.
									if (netInfo.hostVerString[1] == '1')
									{
										if (netInfo.ldrVerString != null)
										{
											if (netInfo.ldrVerString.First() == 'F')
											{
												clock = firmwareSet.Get(14); // xf clock
												if (clock != null)
												{
													clockVerString = clock.version;
													clockLen = clock.data.Length;
													clockData = clock.data;
												}
											}
											else
											{
												if (netInfo.ldrVerString.First() == 'E')
												{
													clock = firmwareSet.Get(16);
													if (clock != null)
													{
														clockVerString = clock.version;
														clockLen = clock.data.Length;
														clockData = Comms.ClockConnectionRCM.combine_tcg_firmware(clock.data, null);
													}
												}
											}
										}
									}
									else if (netInfo.hostVerString[1] == '0')
									{
										clock = firmwareSet.Get(13);
										if (clock != null)
										{
											clockVerString = clock.version;
											clockLen = clock.data.Length;
											clockData = Comms.ClockConnectionRCM.combine_tcg_firmware(null, clock.data);
										}
									}

									break;
								}
							}
							

							if (clockData != null)
							{
								// A 3 s pause separates the clock send from earlier network or
								// loader sends. The value is carried as text in the filename slot
								// and parsed by `execute`.
								if (this.Count > 0)
								{
									this.Add(new UpgradeStep(UpgradeStep.Action.PAUSE, "Prepare clock upgrade", "3000", null));
								}

								newVersions.AppendFormat("{0}Clock v{1}", this.Count > 0 ? ", " : "", clockVerString);

								this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade clock.", "tcg", clockData));
								this.totalDataSize += clockLen;

							}
						}
					}
					break;
                }
				case Comms.ClockConnectionInfo.ProtocolSerialV3: // XCTL
				case Comms.ClockConnectionInfo.ProtocolNetworkV3:
				{
					// Newer serial and network protocols. TCG-named devices, and any device
					// reporting a sub-device, take the staged network/loader/clock route. All
					// others use the per-device branch further down.
					if(netInfo.device.ToString().Contains("TCG") || netInfo.subDevice > 0)
					{
						// also upgrade if a TCGx is complicated by being in a PRPTP or NTS
						bool isTCG = netInfo.device.ToString().Contains("TCG") && netInfo.subDevice == 0;
						// `currentNetVer` tracks the network version expected after any staging
						// step. `maxNetVer` records the archive network version when section 6
						// exists.
						uint currentNetVer = netInfo.netVersion;
						uint maxNetVer = currentNetVer;

						// Below 0x03017200 an intermediate network image is queued with no version
						// or force test and followed by its own reboot. The later steps then test
						// against the staged version.
						if(currentNetVer < 0x03017200UL)
						{
							item = firmwareSet.Get(15); // tcg network
							if(item != null)
							{
								uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);
								
								newVersions.AppendFormat("{0}Net v{1}", this.Count > 0 ? ", " : "", item.version);

								this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade network module", "upgrade", item.data));
								this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Upgrade network module (reboot)", null, null));

								currentNetVer = newVer;
								this.totalDataSize += item.data.Length;
							}
						}

						// Reached either when the device already runs at least 0x03017200 or when
						// the staged image brings it there. If the staged image is still lower,
						// nothing else in this branch is queued.
						if(currentNetVer >= 0x03017200UL)
						{
							// Counts file sends in the current stage and decides whether a reboot
							// or pause separates it from the next stage.
							ushort filesDone = 0;

							item = firmwareSet.Get(6); // tcg rcm
							if(item != null)
							{
								uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);
								maxNetVer = newVer;

								// Compares against the originally reported network version, not
								// the staged `currentNetVer`.
								if(force || (newVer > netInfo.netVersion))
								{
									newVersions.AppendFormat("{0}Net v{1}", this.Count > 0 ? ", " : "", item.version);

									this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade primary network module", "spi_scratch", item.data));
									this.totalDataSize += item.data.Length;
									filesDone++;

									// A second copy goes to the secondary target as a TRY_FILE,
									// whose failure `execute` ignores. This needs a plain TCG, a
									// device name containing "MPH" and at least 0x030D0000. The
									// payload is counted twice in the total.
									if (isTCG && netInfo.device.ToString().Contains("MPH") && currentNetVer >= 0x030D0000UL)
									{
										this.Add(new UpgradeStep(UpgradeStep.Action.TRY_FILE, "Upgrade secondary network module", "rcm_upgrade", item.data));
										this.totalDataSize += item.data.Length;
										filesDone++;
									}
								}
							}

							// The loader is considered only at network version 0x030B0000 or
							// later.
							item = firmwareSet.Get(8); // tcg loader
							if(currentNetVer >= 0x030B0000UL && item != null)
							{
								// This 3 s pause is added after earlier sends even when the loader
								// then proves not to be newer.
								if(filesDone > 0)
								{
									this.Add(new UpgradeStep(UpgradeStep.Action.PAUSE, "Prepare loader upgrade", "3000", null));
								}

								uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);
								
								if(force || (newVer > netInfo.loaderVersion))
								{
									newVersions.AppendFormat("{0}Loader v{1}", this.Count > 0 ? ", " : "", item.version);

									this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade primary loader", "loader_upgrade", item.data));
									this.totalDataSize += item.data.Length;
									filesDone++;

									if (isTCG && netInfo.device.ToString().Contains("MPH") && currentNetVer >= 0x030D0000UL)
									{
										this.Add(new UpgradeStep(UpgradeStep.Action.TRY_FILE, "Upgrade secondary loader", "rcm_loader_upgrade", item.data));
										this.totalDataSize += item.data.Length;
										filesDone++;
									}
								}
							}

							// Now do the TCG stuff

							if (isTCG)
							{
								// Network and loader sends are finished by a 10 s reboot before
								// the clock stage. The counter is then reset, so the test just
								// below it cannot add its pause.
								if (filesDone > 0)
								{
									this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", "10000", null));
								}
								filesDone = 0;

								item = firmwareSet.Get(7); // tcg clock
								if (item != null)
								{
									if(filesDone > 0 && maxNetVer < 0x03156203UL)
									{
										this.Add(new UpgradeStep(UpgradeStep.Action.PAUSE, "Prepare clock upgrade", "20000", null));
									}

									uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);
									
									// The clock image is compared with the host version. A 30 s
									// pause always follows it so the device can finish its
									// internal resync before the next step.
									if (force || (newVer > netInfo.hostVersion))
									{
										newVersions.AppendFormat("{0}Clock v{1}", this.Count > 0 ? ", " : "", item.version);

										this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade clock", "tcg_upgrade", item.data));
										this.totalDataSize += item.data.Length;
										filesDone++;
                                        this.Add(new UpgradeStep(UpgradeStep.Action.PAUSE, "Wait for internal resync (30 seconds)", "30000", null));
                                    }
								}

								item = null;
								// The top byte of the receiver version, read as a character, picks
								// the receiver section. For example, 0x61xxxxxx gives 'a', which
								// selects section 9. Characters other than 'a' to 'd' select
								// nothing.
								char gpsType = (char)(netInfo.gpsVersion >> 24);
								switch(gpsType)
								{
									case 'a': item = firmwareSet.Get(9);
										break;
									case 'b': item = firmwareSet.Get(17);
										break;
									case 'c': item = firmwareSet.Get(18);
										break;
									case 'd': item = firmwareSet.Get(28);
										break;
								}

								if(item != null)
								{
									uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);
									
									if(force || (newVer > netInfo.gpsVersion))
									{
										// A clock send in this stage gets a reboot before the
										// receiver upload. The counter is cleared afterwards and
										// the receiver send is not counted.
										if(filesDone > 0)
										{
											this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", null, null));
										}
										filesDone = 0;

										newVersions.AppendFormat("{0}Rx v{1}", this.Count > 0 ? ", " : "", item.version);

										this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade Receiver", "gps_upgrade", item.data));
										this.totalDataSize += item.data.Length;
                                        
									}
								}

                                // The oscillator step runs only when the device reported an
                                // oscillator version string. It is sent under the same remote
                                // filename as the receiver image.
                                if(netInfo.oscVerString != null)
                                {
                                    item = firmwareSet.Get(20); // Oscillator Upgrade
                                    if (item != null)
                                    {                            
                                        uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);

                                        if (force || (newVer > netInfo.oscillatorVersion))
                                        {
                                            // The reboot and 15 s pause are added only when the
                                            // counter is still non-zero here, which means a clock
                                            // send with no receiver step after it.
                                            if (filesDone > 0)
                                            {
                                                this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", null, null));
                                                this.Add(new UpgradeStep(UpgradeStep.Action.PAUSE, "Prepare for oscillator upgrade", "15000", null));
                                            }
                                            filesDone = 0;

                                            newVersions.AppendFormat("{0}Osc v{1}", this.Count > 0 ? ", " : "", item.version);

                                            this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade Oscillator Module", "gps_upgrade", item.data));
                                            this.totalDataSize += item.data.Length;

                                        }
                                    }
                                }
							}

							// A final reboot is added when the last stage left sends counted. This
							// covers non-TCG sub-device units, whose network and loader sends are
							// never reset above.
							if (filesDone > 0)
							{
								this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", null, null));
							}
							filesDone = 0;
						}
					}
					else
					{
						// Other devices
						bool needs20s = false;

						// Per-device branch. One main image is chosen by device type. Devices
						// without a case, including the IRIG-B tester, get no main image, but the
						// later loader, receiver and other checks still apply.
						uint currentClockVer = netInfo.netVersion;
						item = null;
						switch(netInfo.device)
						{
							case Comms.ClockConnectionInfo.ModelType.MULTISYNC:
							case Comms.ClockConnectionInfo.ModelType.NTS100:
							{
								item = firmwareSet.Get(11); // gmc
								break;
							}
							case Comms.ClockConnectionInfo.ModelType.TTM01G:
                            case Comms.ClockConnectionInfo.ModelType.PTP_TRANSLATOR:
                            {
								item = firmwareSet.Get(19); // gmc
								break;
							}
							case Comms.ClockConnectionInfo.ModelType.CM300:
							{
								item = firmwareSet.Get(12); // cm300
								// CM300 units whose network version is below the parsed value of
								// "3.22r" need a 10 s reboot right after the clock send.
								needs20s = netInfo.netVersion < Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32("3.22r");
								break;
							}
							case Comms.ClockConnectionInfo.ModelType.PRPTP:
							{
								item = firmwareSet.Get(22); // clock main
								break;
							}
                            case Comms.ClockConnectionInfo.ModelType.IRIGBTESTER:
                            {
                                break;
                            }

						}
						if(item != null)
						{
							uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);

							// For NTS100 the archive image must be at least 0x03107204 before it
							// is considered at all, even with `force`.
							if(netInfo.device != Comms.ClockConnectionInfo.ModelType.NTS100 ||
								newVer >= 0x03107204U)
							{
								if(force || (newVer > netInfo.netVersion))
								{
									newVersions.AppendFormat("{0}Clock v{1}", this.Count > 0 ? ", " : "", item.version);

									this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade clock", "spi_scratch", item.data));
									this.totalDataSize += item.data.Length;

									if(needs20s)
									{
										this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", "10000", null));
									}
								}
							}
						}

						// NTS devices other than NTS100 also get the network module. It is
						// compared with the lowest of the reported network version and any
						// sub-device entries with id 3 or 6.
						if (netInfo.device.ToString().Contains("NTS") && netInfo.device != Comms.ClockConnectionInfo.ModelType.NTS100)
						{
							item = firmwareSet.Get(6); // tcg rcm
							if (item != null)
							{
								uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);
								uint oldVer = netInfo.netVersion;

								// check the sub devices. This is mostly for TCG integrated devices
								foreach (var subVer in info.subDeviceVersions)
								{
									// For example, a netVersion of 0x03200000 with a sub-device
									// entry (3, 0x03100000) gives `oldVer` 0x03100000, so an
									// archive 0x03150000 is queued.
									if (subVer.Item1 == 0x3 || subVer.Item1 == 0x6)	// need updating if TCG sub rcm is late
									{
										if (subVer.Item2 < oldVer)
										{
											oldVer = subVer.Item2;
										}
									}
								}

								if (force || (newVer > oldVer))
								{
									newVersions.AppendFormat("{0}Net v{1}", this.Count > 0 ? ", " : "", item.version);

									this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade network module", "rcm_upgrade", item.data));
									this.totalDataSize += item.data.Length;
								}
							}

							// The expansion image applies only to NTS03G units that reported an
							// extension version string.
							if (netInfo.device == Comms.ClockConnectionInfo.ModelType.NTS03G && netInfo.extVerString != null)
							{
								item = firmwareSet.Get(27); // nts ext
								if (item != null)
								{
									uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);
									uint oldVer = netInfo.extVersion;

									// check the sub devices for the extension controller
									foreach (var subVer in info.subDeviceVersions)
									{
										// As with the network module, a lagging sub-device with id
										// 0xA lowers the version being compared.
										if (subVer.Item1 == 0xA) // need updating if extension ctrl is late
										{
											if (subVer.Item2 < oldVer)
											{
												oldVer = subVer.Item2;
											}
										}
									}

									// An `oldVer` of 0 skips the expansion step entirely, even
									// with `force`.
									if (oldVer > 0)
									{
										if (force || (newVer > oldVer))
										{
											// A 2 s pause separates the expansion upload from
											// earlier entries when the summary already holds text.
											if (newVersions.Length > 1)
											{
												this.Add(new UpgradeStep(UpgradeStep.Action.PAUSE, "Prepare extension upgrade", "2000", null));
											}

											newVersions.AppendFormat("{0}Exp v{1}", this.Count > 0 ? ", " : "", item.version);

											this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade expansion module", "ext_upgrade", item.data));
											this.totalDataSize += item.data.Length;
										}
									}
								}
							}
						}

						// PRPTP uses its own loader section. All other devices in this branch use
						// the shared loader section 8.
						Archive.TekArchive.Section loaderItem = null; // loader
						if (netInfo.device == Comms.ClockConnectionInfo.ModelType.PRPTP)
						{
							loaderItem = firmwareSet.Get(23); // clock loader
						}
						else
						{
							loaderItem = firmwareSet.Get(8); // tcg loader
						}

						if (loaderItem != null)
						{
							uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(loaderItem.version);

							if (force || (newVer > netInfo.loaderVersion))
							{
								newVersions.AppendFormat("{0}Loader v{1}", this.Count > 0 ? ", " : "", loaderItem.version);

								this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade loader", "loader_upgrade", loaderItem.data));
								this.totalDataSize += loaderItem.data.Length;

								// NTS units (not NTS100) above network version 0x030B0000 also get
								// the same loader image sent to the RCM side, preceded by a 4 s
								// pause when the summary already holds text. The payload is
								// counted twice.
								if (netInfo.device.ToString().Contains("NTS") && netInfo.device != Comms.ClockConnectionInfo.ModelType.NTS100 && netInfo.netVersion > 0x030B0000U)
								{
									if (newVersions.Length > 2)
									{
										this.Add(new UpgradeStep(UpgradeStep.Action.PAUSE, "Prepare loader (RCM) upgrade", "4000", null));
									}
									this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade loader (RCM)", "rcm_loader_upgrade", loaderItem.data));
									this.totalDataSize += loaderItem.data.Length;
								}
							}
						}

						// Unlike the staged route, this oscillator step adds a reboot and 15 s
						// pause whenever anything at all has been summarised before it.
						if (netInfo.device.ToString().Contains("NTS") && netInfo.device != Comms.ClockConnectionInfo.ModelType.NTS100 && netInfo.oscVerString != null)
						{
							item = firmwareSet.Get(20); // Oscillator Upgrade
							if (item != null)
							{
								uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);

								if (force || (newVer > netInfo.oscillatorVersion))
								{
									if (newVersions.Length > 0)
									{
										this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", null, null));
										this.Add(new UpgradeStep(UpgradeStep.Action.PAUSE, "Prepare for oscillator upgrade", "15000", null));
									}

									newVersions.AppendFormat("{0}Osc v{1}", this.Count > 0 ? ", " : "", item.version);

									this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade Oscillator Module", "gps_upgrade", item.data));
									this.totalDataSize += item.data.Length;
								}
							}
						}

						// PRPTP also gets an FPGA image, compared with the reported FPGA version.
						if (netInfo.device == Comms.ClockConnectionInfo.ModelType.PRPTP)
						{
							item = firmwareSet.Get(21); // clock fpga
							if (item != null)
							{
								uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);

								if (force || (newVer > netInfo.fpgaVersion))
								{
									newVersions.AppendFormat("{0}NetCore v{1}", this.Count > 0 ? ", " : "", item.version);

									this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade NetCore", "fpga", item.data));
									this.totalDataSize += item.data.Length;
								}
							}
						}

						// Any queued bytes so far trigger one reboot. The receiver upload chosen
						// below comes after that reboot and has no reboot of its own.
						if(this.totalDataSize > 0)
						{
							this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", null, null));
						}

						item = null;
						// Same top-byte selection of the receiver section as in the staged route
						// above.
						char gpsType = (char)(netInfo.gpsVersion >> 24);
						switch(gpsType)
						{
							case 'a': item = firmwareSet.Get(9);
								break;
							case 'b': item = firmwareSet.Get(17);
								break;
							case 'c': item = firmwareSet.Get(18);
								break;
							case 'd': item = firmwareSet.Get(28);
								break;
						}

						if(item != null)
						{
							uint newVer = Comms.ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(item.version);
							
							if(force || (newVer > netInfo.gpsVersion))
							{
								newVersions.AppendFormat("{0}Rx v{1}", this.Count > 0 ? ", " : "", item.version);

								this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE, "Upgrade Receiver", "gps_upgrade", item.data));
								this.totalDataSize += item.data.Length;
                                
							}
						}
					}
					break;
				}
			}
			// The summary is stored even when empty, so a failed plan clears the previous text.
			this.newVersions = newVersions.ToString();

			// True only when at least one step was queued.
			return (this.Count > 0);
		}

		/// <summary>
		/// Runs the steps in order and returns true unless the run was aborted by cancellation,
		/// repeated failure, failed reconnection or failed re-login. The `username` argument, not
		/// the `UserName` property, fills the re-login form. Blocking waits are used throughout, so
		/// this must not run on the UI thread.
		/// </summary>
		public bool execute(Comms.ClockConnection conn, string username, frmUpgradeStatus status, CancellationToken ct)
		{

            // The outer loop re-runs the whole plan from step 0 only when a re-plan step clears
            // `succeeded` without aborting.
            bool succeeded = false;
            bool aborted = false;

            // Enter loop here in case security/privacy code become invalidated
            while (!succeeded && !aborted)
            {
                // Status is reset with the summary and byte total at the start of each pass, since
                // a re-plan may have changed both.
                status.update(newVersions, totalDataSize);

                succeeded = true;
                int i = 0;
                // Counts consecutive failed sends of the current step and resets after any
                // success. The `continue` below retries the same index because `i` is not
                // advanced.
                int forceRetries = 0;
                while (i < this.Count && succeeded)
                {
                    var item = this[i];
                    if (item.description != null)
                    {
                        status.section(item.description, item.payload != null ? item.payload.Length : 0);
                    }
                    else
                    {
                        status.section("Working...", item.payload != null ? item.payload.Length : 0);
                    }

                    // A re-plan step rebuilds this list from the current connection info with
                    // `force` off. The list being iterated is replaced, so the inner loop must
                    // stop at once.
                    if (item.action == UpgradeStep.Action.REDEVELOP)
                    {
                        // re plan
                        var ret = develop(conn.connectionInfo, firmwareSet, false);
                        if (!ret)
                        {
                            break;
                        }
                        else
                        {
                            // Setting `succeeded` false makes the outer loop restart on the new
                            // plan. When `develop` returns false, the pass ends with `succeeded`
                            // still true and the run counts as successful.
                            succeeded = false; // doing a break essentially
                        }
                        break;
                    }

                    // Starts as CANCELLED so that a step whose action no case handles leaves no
                    // stale result.
                    Comms.Result fileResult = Comms.Result.CANCELLED;

                    switch (item.action)
                    {
                        // Note:
                        // For clock device, the "SEND_FILE" will not return SUCCESS ass it never send back a reply.
                        // So it will be up to the post sequence to verify the device reboot successfully with new revision.
                        case UpgradeStep.Action.TRY_FILE:
                        // TRY_FILE shares the send code but is always treated as done, so a failed
                        // secondary send does not stop the plan.
                        case UpgradeStep.Action.SEND_FILE:
                            {
                                // `.Result` blocks until the transfer finishes. Progress is
                                // reported through the status window's callback.
                                fileResult = conn.PutFile(item.filename, item.payload, status.on_progress, ct).Result;
                                if (fileResult == Comms.Result.SUCCESS || (item.action == UpgradeStep.Action.TRY_FILE))
                                {
                                    forceRetries = 0;
                                    status.section_done();
                                }
                                else
                                {
                                    if (fileResult == Comms.Result.CANCELLED)
                                    {
                                        aborted = true;
                                        status.status(false, "Upgrade cancelled.");
                                    }
                                    else
                                    {
                                        // RCM and IRIG-B connections abort on the first failure.
                                        // Other connections abort on the fifth consecutive failure
                                        // of this step.
                                        if (++forceRetries == 5 || conn is Comms.ClockConnectionRCM || conn is Comms.ClockConnectionIRIGB)
                                        {
                                            aborted = true;
                                            status.status(false, "Upgrade failed.");
                                        }
                                        else
                                        {
                                            // retry after a growing delay of 10,20,30,40 seconds
                                            // Why 10s ? To allow enough time for the clock to recover from busy.
                                            int backoffTimer = forceRetries * 10000;
                                            // Backoff grows with the retry count: retry 1 waits 10
                                            // s and retry 4 waits 40 s. `WaitOne` returns early
                                            // when the token is cancelled.
                                            status.status(false, string.Format("Try again in {0} seconds.", backoffTimer / 1000));
                                            if (ct.WaitHandle.WaitOne(backoffTimer))
                                            {
                                                aborted = true;
                                                status.status(false, "Upgrade cancelled.");
                                            }
                                            Console.WriteLine("retry file {0}", forceRetries);
                                            // Jumps back to the loop test with `i` unchanged, so
                                            // the same step is sent again.
                                            continue; // retryLoop
                                        }
                                    }
                                }
                                break;
                            }
                        case UpgradeStep.Action.PAUSE:
                            {
                                int pauseTime;
                                // The pause length in milliseconds travels as text in the filename
                                // slot. Unparsable or null text falls back to 1 s.
                                if (!int.TryParse(item.filename, out pauseTime))
                                {
                                    pauseTime = 1000;
                                }
                                // Waiting on the token's handle ends the pause as soon as
                                // cancellation is requested.
                                if (ct.WaitHandle.WaitOne(pauseTime))
                                {
                                    aborted = true;
                                    status.status(false, "Upgrade cancelled.");
                                }

                                break;
                            }
                        case UpgradeStep.Action.REBOOT:
                            {
                                // IRIG-B connections use a direct cold reboot and skip the
                                // reconnect and re-login below.
                                if (conn is Comms.ClockConnectionIRIGB)
                                {
                                    var rebootResult = conn.Reboot(Comms.RebootLevel.COLD, ct).Result;
                                    if (rebootResult == Comms.Result.CANCELLED)
                                    {
                                        aborted = true;
                                        status.status(false, "Operation cancelled.");
                                    }
                                } else {
                                    Comms.ClockConnectionInfo newInfo = null;

                                    // Other connections restart through an SNMP set of
                                    // "system.restart" to 255. The connection is then closed,
                                    // because the device drops it while restarting.
                                    var msg = new Snmp.SnmpSet();
                                    var retryCount = 25;

                                    int timeToWait;
                                    // The filename slot carries the post-restart wait in
                                    // milliseconds, with 3.5 s as the default. The plan uses
                                    // "10000" for its longer reboots.
                                    if (!int.TryParse(item.filename, out timeToWait))
                                    {
                                        timeToWait = 3500;
                                    }

                                    msg.Set("system.restart", 255); // cold restart
                                    conn.Set(msg, ct).Wait();
                                    conn.Close(ct).Wait();

                                    if (ct.IsCancellationRequested)
                                    {
                                        aborted = true;
                                        status.status(false, "Operation cancelled.");
                                    }
                                    else
                                    {
                                        // A plain sleep, so cancellation during this wait is
                                        // noticed only afterwards.
                                        System.Threading.Thread.Sleep(timeToWait);

                                        string serialTarget = null;
                                        uint protocol = Comms.ClockConnectionInfo.ProtocolAny; //scan all protocol
                                        // When the protocol includes the V3 serial bit, discovery
                                        // is limited to that port and protocol. The port is given
                                        // about 10 s to settle, up to 15 s to reappear and then 5
                                        // s more.
                                        if ((conn.connectionInfo.Protocol & Comms.ClockConnectionInfo.ProtocolSerialV3) != 0)
                                        {
                                            serialTarget = conn.connectionInfo.RemoteAddress;
                                            protocol = conn.connectionInfo.Protocol;

                                            System.Threading.Thread.Sleep(10000); // give lots of time for port to settle. Since we need serial reply

                                            // Network targets skip this block and scan every
                                            // protocol with no fixed target.
                                            var portFound = Comms.SerialProbe.AwaitSerialPort(serialTarget, 15000, ct).Result; 
                                            if (!portFound)
                                            {
                                                // open failed
                                                aborted = true;
                                                if (ct.IsCancellationRequested)
                                                {
                                                    status.status(false, "Operation cancelled.");
                                                }
                                                else
                                                {
                                                    status.status(false, "Unable to reconnect.");
                                                }
                                                // Leaves the switch. The `aborted` check after it
                                                // then ends the step loop.
                                                break;
                                            }
                                            System.Threading.Thread.Sleep(5000); // new allow time for serial connection changes to take effect
                                        }

                                        // find clocks
                                        var clockDiscovery = new Comms.ClockDiscovery();
                                        // Up to 25 discovery rounds of about 5 s each. Each round
                                        // stops early once the callback finds the same clock.
                                        for (var retry = 0; retry < retryCount; retry++)
                                        {
                                            clockDiscovery.FindClocks(protocol, serialTarget, 5000, 1, x =>
                                            {
                                                // The clock is matched by `CompareTo` against the
                                                // pre-reboot connection info, and the first match
                                                // found is reopened.
                                                if (x.CompareTo(conn.connectionInfo) == 0)
                                                {
                                                    newInfo = x;
                                                    return true;
                                                }
                                                return false;
                                            }, ct).Wait();

                                            if (newInfo != null)
                                            {
                                                break;
                                            }
                                        }

                                        // No match after all rounds aborts the run, and so does a
                                        // cancellation requested during discovery.
                                        if (newInfo == null)
                                        {
                                            aborted = true;
                                            status.status(false, "Unable to reconnect to clock.");
                                        }
                                        else if (ct.IsCancellationRequested)
                                        {
                                            aborted = true;
                                            status.status(false, "Operation cancelled.");
                                        }
                                        else
                                        {
                                            // The same connection object is reopened on the
                                            // rediscovered info, so later steps keep using `conn`.
                                            conn.Open(newInfo);

                                            // login again after the restart.
                                            // Note: the credentials may have manually changed during restart, so should not use the previous one.

                                            DialogResult loginResult = DialogResult.No;
                                            // The login dialog must be created and shown on the UI
                                            // thread, so it runs through `Invoke` on the parent
                                            // form. `Invoke` blocks this worker until the dialog
                                            // closes.
                                            parent.Invoke((MethodInvoker)(() =>
                                            {
                                                var form = new CommonForms.frmLogin(conn);
                                                // The stored credentials only prefill the form. With
                                                // `tryRelogin` set, the form may log in or ask the
                                                // user, and any result other than OK aborts the run.
                                                form.username = username;
                                                form.authPass = authPass;
                                                form.privPass = privPass;
                                                form.tryRelogin = true;
                                                
                                                // The status window owns the dialog, so it appears
                                                // in front of the progress display.
                                                loginResult = form.ShowDialog(status);
                                                form.Dispose();
                                            }));
                                            if (loginResult != DialogResult.OK)
                                            {
                                                aborted = true;
                                                status.status(false, "Unable to re-login.");
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                    }

                    // Any abort inside a step stops the step loop. The outer loop then exits as
                    // well, because its condition checks `aborted`.
                    if (aborted)
                    {
                        break; // file loop
                    }
                    i++;
                }
            }
            // The logged outcome and the return value both depend only on `aborted`.
            status.logResult(!aborted);
			if(!aborted)
			{
				status.status(false, "Upgrade successful.");
			} 
			return !aborted;
		}
	}
}
