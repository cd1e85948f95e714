// The start: loads the plug-in into the stand-in host, spawns an AH-64 player and a Crew Gunner player on a
// stage, steps the game two seconds and prints where each player is.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

Host.Load();
Host.MakeStage();
var players = new List<CharacterMaster> { Host.Spawn("AH64Body", Vector3.zero) };
if (BodyCatalog.FindBodyPrefab("AH64CrewGunnerBody")) players.Add(Host.Spawn("AH64CrewGunnerBody", new Vector3(10, 0, 0)));
Simulation.Step(100);
foreach (var master in players)
{
	var body = master.GetBody();
	Console.WriteLine("Player: body " + body.name + ", vehicle " + (body.currentVehicle ? body.currentVehicle.name : "none"));
}
