// The host's part: two cannon blocks, the mod loaded as the loader does, frames and clicks.
using System;
using UnityEngine;
using static UnlimitedCannonv2;

public static class Program
{
	/// <summary>
	/// FireController is what the stub fuse looks up and destroys once it burns; MyBlockInfo is
	/// what each block's blockInfoCode must point at.
	/// </summary>
	static GameObject Block()
	{
		GameObject block = new GameObject();
		block.AddComponent<MyBlockInfo>();
		block.AddComponent<FireController>();
		return block;
	}

	/// <summary>
	/// The click is set before the frame so that frame's OnGUI sees it; RunFrame clears it
	/// afterwards, so it lands only once.
	/// </summary>
	static void Frame(float x, float y)
	{
		StandIn.Click(x, y);
		StandIn.RunFrame(1 / 60f);
	}

	/// <summary>
	/// The clone type exists only at run time, so its shots field is read by reflection.
	/// </summary>
	static object Shots(GameObject block, Type clone)
	{
		return clone.GetField("shots").GetValue(block.GetComponent(clone));
	}

	public static void Main()
	{
		// So the Exists check below reflects this run only.
		System.IO.File.Delete("Patched.dll");
		GameObject cannon = Block(), shrapnel = Block();
		ArrowTurret turret = cannon.AddComponent<ArrowTurret>();
		turret.blockInfoCode = cannon.GetComponent<MyBlockInfo>();
		turret.knockbackSpeed = 800;
		cannon.AddComponent<FireTag>().shootCode = turret;
		ShrapnelCannon shrapnelCannon = shrapnel.AddComponent<ShrapnelCannon>();
		shrapnelCannon.blockInfoCode = shrapnel.GetComponent<MyBlockInfo>();
		shrapnel.AddComponent<FireTag>().shrapnelCannonCode = shrapnelCannon;

		foreach (Type type in typeof(UnlimitedCannonv2).Assembly.GetTypes())
			if (type.IsDefined(typeof(spaar.ModAttribute), false))
				new GameObject().AddComponent(type);
		// This first frame calls Start, then Update, on the mod and the blocks; the line below
		// prints the clone components found on each block afterwards.
		StandIn.RunFrame(1 / 60f);
		Console.WriteLine("Loaded: the blocks are now " + cannon.GetComponent(pArrowTurret) + " and " + shrapnel.GetComponent(pShrapnelCannon) + ", Patched.dll saved: " + System.IO.File.Exists("Patched.dll"));

		// Clicks: Power, Auto, interval; then the shrapnel cannon's Auto, interval.
		cannon.GetComponent<MyBlockInfo>().selected = true;
		Frame(150, 150);
		Frame(50, 170);
		Frame(125, 175);
		// A click only changes the selected block, as the tests check.
		cannon.GetComponent<MyBlockInfo>().selected = false;
		shrapnel.GetComponent<MyBlockInfo>().selected = true;
		Frame(50, 150);
		Frame(150, 150);
		shrapnel.GetComponent<MyBlockInfo>().selected = false;

		// Auto fires only while simulating; sixty frames of 1/60 s make one second of deltaTime.
		AddPiece.isSimulating = true;
		for (int i = 0; i < 60; i++)
			StandIn.RunFrame(1 / 60f);
		Console.WriteLine("After a second: cannon " + Shots(cannon, pArrowTurret) + " shots, shrapnel cannon " + Shots(shrapnel, pShrapnelCannon));

		// A burning body: a FireController on fire and a Collider whose attachedRigidbody is set.
		GameObject burning = new GameObject();
		burning.AddComponent<FireController>().onFire = true;
		Collider fire = burning.AddComponent<Collider>();
		fire.attachedRigidbody = burning.AddComponent<Rigidbody>();
		for (int i = 0; i < 2; i++)
		{
			// SendMessage calls OnTriggerEnter on each component of the block that has one; the
			// second round checks whether the fuses light again.
			cannon.SendMessage("OnTriggerEnter", fire);
			shrapnel.SendMessage("OnTriggerEnter", fire);
			Console.WriteLine("Fire on both fuses: cannon " + Shots(cannon, pArrowTurret) + " shots, shrapnel cannon " + Shots(shrapnel, pShrapnelCannon));
		}
	}
}
