/*
 * Builds runtime copies of the game's ArrowTurret, ShrapnelCannon and FireTag types and swaps them
 * onto blocks in place of the originals. Start clones the three types into a dynamic assembly
 * through the InjectionHelper routines, deletes a few instructions from one nested method in each
 * copy, and gives the FireTag copy an OnTriggerEnter whose body is taken from _CustomTrigger. It
 * then emits, creates and saves the copies and stores them in static fields. Every frame, Update
 * replaces each original component with its clone, copies matching public fields, relinks FireTags
 * to the new component, and attaches a properties component. That properties component draws a
 * window with sliders and runs auto-fire, working on the clone only through reflection, so Start
 * must finish before any of it runs.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using spaar;
using static InjectionHelper;

[Mod("Unlimited Cannon", version = "2.0", author = "Anonymous Modder")]
public class UnlimitedCannonv2 : MonoBehaviour
{	
	/// <summary>
	/// Per-turret settings window and auto-fire timer; arrowTurret holds the cloned component,
	/// never the original.
	/// </summary>
	public class ATProperties : MonoBehaviour
	{
		// Unique ID per ArrowTurret
		public int ID;
		
		// Game Objects Ingame
		public Component arrowTurret;

		/// <summary>
		/// blockInfoCode is read by reflection from the clone, so the window appears only while the
		/// block is selected. The returned rect is stored back so a drag persists, and ID keeps
		/// windows of different turrets apart.
		/// </summary>
		public void OnGUI()
		{
			if (!((MyBlockInfo)pArrowTurret.GetField("blockInfoCode").GetValue(arrowTurret)).selected)
				return;
			
			window = GUI.Window(ID, window, WindowFunc, "Cannon Properties");
		}

		/// <summary>
		/// Each slider is fed the field's current value and its result is written straight back on
		/// every GUI event. Knockback runs from 0 to 20000 and power from 0 to 40000. The labels
		/// round with Convert.ToInt32, which rounds halves to even, so 2.5 shows as 2 and 3.5 as 4.
		/// </summary>
		public void WindowFunc(int winID)
		{
			GUI.Label(new Rect(10, 20, 80, 20), "Knockback:");
			pArrowTurret.GetField("knockbackSpeed").SetValue(arrowTurret, GUI.HorizontalSlider(new Rect(90, 25, 100, 20), (float)pArrowTurret.GetField("knockbackSpeed").GetValue(arrowTurret), 0, 20000));
			GUI.Label(new Rect(200, 20, 40, 20), Convert.ToInt32((float)pArrowTurret.GetField("knockbackSpeed").GetValue(arrowTurret)).ToString());

			
			GUI.Label(new Rect(10, 40, 80, 20), "Power:");
			pArrowTurret.GetField("boltSpeed").SetValue(arrowTurret, GUI.HorizontalSlider(new Rect(90, 45, 100, 20), (float)pArrowTurret.GetField("boltSpeed").GetValue(arrowTurret), 0, 40000));
			GUI.Label(new Rect(200, 40, 40, 20), Convert.ToInt32((float)pArrowTurret.GetField("boltSpeed").GetValue(arrowTurret)).ToString());
			
			toggleRepeat = GUI.Toggle(new Rect(10, 60, 80, 20), toggleRepeat, "Auto");
			
			if (toggleRepeat)
			{
				repeatInterval = GUI.HorizontalSlider(new Rect(90, 65, 100, 20), repeatInterval, 0, 1);
				GUI.Label(new Rect(200, 60, 40, 20), repeatInterval.ToString());
				// While this window is drawn with Auto on, each GUI event resets timer to the full
				// interval, so the countdown in Update effectively starts once the window stops
				// being drawn.
				timer = repeatInterval;
			}
			
			GUI.DragWindow();
		}
		
		/// <summary>
		/// Counts down only during simulation with Auto on. Shoot is invoked on the clone and the
		/// returned IEnumerator runs as a coroutine owned by this component. With interval 0.25 at
		/// 60 fps (deltaTime about 0.0167), timer drops below zero after about 16 frames. With
		/// interval 0, it fires on every frame.
		/// </summary>
		public void Update()
		{
			if(AddPiece.isSimulating && toggleRepeat)
			{
				timer -= Time.deltaTime;
				if(timer < 0)
				{
					StartCoroutine((IEnumerator)pArrowTurret.GetMethod("Shoot").Invoke(arrowTurret, null));
					timer = repeatInterval;
				}
			}
		}
		
		/// <summary>
		/// Default height 90 fits the knockback, power and auto rows.
		/// </summary>
		Rect window = new Rect(10, 100, 245, 90);
		public bool toggleRepeat;
		public float repeatInterval;
		public float timer;
	}
	
	/// <summary>
	/// Same scheme as ATProperties, but for the shrapnel cannon clone and without a power slider.
	/// </summary>
	public class SCProperties : MonoBehaviour
	{
		// Unique ID per ShrapnelCannon
		public int ID;
		
		// Game Objects Ingame
		public Component shrapnelCannon;

		public void OnGUI()
		{
			if (!((MyBlockInfo)pShrapnelCannon.GetField("blockInfoCode").GetValue(shrapnelCannon)).selected)
				return;
			
			window = GUI.Window(ID, window, WindowFunc, "Cannon Properties");
		}

		public void WindowFunc(int winID)
		{
			GUI.Label(new Rect(10, 20, 80, 20), "Knockback:");
			pShrapnelCannon.GetField("knockbackSpeed").SetValue(shrapnelCannon, GUI.HorizontalSlider(new Rect(90, 25, 100, 20), (float)pShrapnelCannon.GetField("knockbackSpeed").GetValue(shrapnelCannon), 0, 20000));
			GUI.Label(new Rect(200, 20, 40, 20), Convert.ToInt32((float)pShrapnelCannon.GetField("knockbackSpeed").GetValue(shrapnelCannon)).ToString());
			
			toggleRepeat = GUI.Toggle(new Rect(10, 40, 80, 20), toggleRepeat, "Auto");
			
			if (toggleRepeat)
			{
				repeatInterval = GUI.HorizontalSlider(new Rect(90, 45, 100, 20), repeatInterval, 0, 1);
				GUI.Label(new Rect(200, 40, 40, 20), repeatInterval.ToString());
				timer = repeatInterval;
			}
			
			GUI.DragWindow();
		}
		
		public void Update()
		{
			if(AddPiece.isSimulating && toggleRepeat)
			{
				timer -= Time.deltaTime;
				if(timer < 0)
				{
					StartCoroutine((IEnumerator)pShrapnelCannon.GetMethod("Shoot").Invoke(shrapnelCannon, null));
					timer = repeatInterval;
				}
			}
		}
		
		/// <summary>
		/// Shorter than the turret window because there is one fewer row.
		/// </summary>
		Rect window = new Rect(10, 100, 245, 70);
		public bool toggleRepeat;
		public float repeatInterval;
		public float timer;
	}
	
    /// <summary>
    /// Null until Start creates the clones; Update and both properties classes depend on them.
    /// </summary>
    public static System.Type pArrowTurret;
	public static System.Type pShrapnelCannon;
	public static System.Type pFireTag;
	
	public void Start()
	{
		InjectionHelper.Initialize();
		
		// The source assembly is the one that defines AddPiece. RunAndSave lets the dynamic
		// assembly be both executed and written to disk.
		Assembly mainAsm = typeof(AddPiece).Assembly;
		AssemblyHelper asmHelper = new AssemblyHelper()
		{
			mainAssembly = mainAsm,
            typeHelpers = new List<TypeHelper>(),
			asmBuilder = System.AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("_" + mainAsm.FullName), AssemblyBuilderAccess.RunAndSave)
        };
		asmHelper.moduleBuilder = asmHelper.asmBuilder.DefineDynamicModule("Patched.dll");
		
        // Populate all Types
		Type t = typeof(ArrowTurret);
		// Each clone keeps the original's attributes, base type and interfaces under a
		// "_"-prefixed name. Later code reads typeHelpers[0], [1] and [2] as ArrowTurret,
		// ShrapnelCannon and FireTag, so these three calls must stay in this order.
		CloneType(new TypeHelper()
		{
			asmHelper = asmHelper,
            nestedHelpers = new List<TypeHelper>(),
            ctorHelpers = new List<CtorHelper>(),
            methodHelpers = new List<MethodHelper>(),
            fieldHelpers = new List<FieldHelper>(),
			mainType = t,
			typeBuilder = asmHelper.moduleBuilder.DefineType("_" + t.Name, t.Attributes, t.BaseType, t.GetInterfaces())
		});
		
		t = typeof(ShrapnelCannon);
		CloneType(new TypeHelper()
		{
			asmHelper = asmHelper,
            nestedHelpers = new List<TypeHelper>(),
            ctorHelpers = new List<CtorHelper>(), 
            methodHelpers = new List<MethodHelper>(), 
            fieldHelpers = new List<FieldHelper>(),
			mainType = t,
			typeBuilder = asmHelper.moduleBuilder.DefineType("_" + t.Name, t.Attributes, t.BaseType, t.GetInterfaces())
		});
		
		t = typeof(FireTag);
		CloneType(new TypeHelper()
		{
			asmHelper = asmHelper,
            nestedHelpers = new List<TypeHelper>(),
            ctorHelpers = new List<CtorHelper>(),
            methodHelpers = new List<MethodHelper>(), 
            fieldHelpers = new List<FieldHelper>(),
			mainType = t,
			typeBuilder = asmHelper.moduleBuilder.DefineType("_" + t.Name, t.Attributes, t.BaseType, t.GetInterfaces())
		});
		
		
        // Populate Fields in all Types
        foreach (TypeHelper th in asmHelper.typeHelpers) PopulateFields(th);
        // Populate Ctors in all Types
        foreach (TypeHelper th in asmHelper.typeHelpers) PopulateCtors(th);
        // Populate Methods in all Types
        foreach (TypeHelper th in asmHelper.typeHelpers) PopulateMethods(th);
        // Replace all Tokens of all Methods in all Types
        foreach (TypeHelper th in asmHelper.typeHelpers) ReplaceMethodTokens(th);
		
        // Takes the first method of the first nested type inside the first nested type. Each
        // RemoveAt shifts the later instructions down, so four removals at index 7 delete original
        // instructions 7 through 10.
        TypeHelper com = asmHelper.typeHelpers[0];
		MethodHelper comMethod = com.nestedHelpers[0].nestedHelpers[0].methodHelpers[0];
		for (int i=0; i<4; i++)
			RemoveAt(comMethod.Instructions, 7);
		
		com = asmHelper.typeHelpers[1];
		comMethod = com.nestedHelpers[0].nestedHelpers[0].methodHelpers[0];
		for (int i=0; i<4; i++)
			RemoveAt(comMethod.Instructions, 7);
		
		com = asmHelper.typeHelpers[2];
		comMethod = com.nestedHelpers[0].nestedHelpers[0].methodHelpers[0];
		// The indices interleave with the shift from the earlier removal. In pass 1, index 28
		// removes original 28 and index 53 removes original 54. In pass 2, 28 removes original 29
		// and 52 removes original 55. In total, originals 28–31 and 54–57 are removed.
		for (int i=1; i<5; i++)
		{
			RemoveAt(comMethod.Instructions, 28);
			RemoveAt(comMethod.Instructions, 54-i);
		}
		
		// Add custom OnTriggerEnter Method
		asmHelper.typeHelpers[2].methodHelpers.Add(new MethodHelper() {
        	declaringTypeHelper = com,
            mainMethod = typeof(UnlimitedCannonv2).GetMethod("_CustomTrigger"),
            Instructions = Parse(typeof(UnlimitedCannonv2).GetMethod("_CustomTrigger").GetMethodBody().GetILAsByteArray()),
            methodBuilder = com.typeBuilder.DefineMethod("OnTriggerEnter", MethodAttributes.Public | MethodAttributes.Virtual, null, new Type[]{ typeof(Collider) })
        });
        
        // Emit CIL code for clone types
        foreach (TypeHelper th in asmHelper.typeHelpers)
			EmitTypeHelper(th);
		
		// Create clone types
		foreach (TypeHelper th in asmHelper.typeHelpers)
			CreateType(th);
		
		// Save clone Assembly
		asmHelper.asmBuilder.Save("Patched.dll");
		
		// Save cloned types to global variable
		pArrowTurret = asmHelper.typeHelpers[0].typeBuilder.CreateType();
		pShrapnelCannon = asmHelper.typeHelpers[1].typeBuilder.CreateType();
		pFireTag = asmHelper.typeHelpers[2].typeBuilder.CreateType();
    }
	
	/// <summary>
	/// Scans every frame. The GetComponent check skips GameObjects that already carry a clone, so
	/// each original is converted once. Destroy takes effect only after the current frame.
	/// </summary>
	public void Update()
	{
		foreach(ArrowTurret at in FindObjectsOfType(typeof(ArrowTurret)))
		{
			if(at.transform.gameObject.GetComponent(pArrowTurret) != null) continue;
			
			// Replace ArrowTurret with cloned ArrowTurret
			Component p_at = at.transform.gameObject.AddComponent(pArrowTurret);
			// Fields are matched by name only, for every pair of public fields.
			foreach(FieldInfo at_field in typeof(ArrowTurret).GetFields())
				foreach(FieldInfo p_at_field in pArrowTurret.GetFields())
		    		if(at_field.Name == p_at_field.Name)
				 		p_at_field.SetValue(p_at, at_field.GetValue(at));
			
			// Get FireTags
			foreach(FireTag fireTag in FindObjectsOfType(typeof(FireTag)))
			{
				// Only FireTags that point at this turret are moved over to the clone.
				if(fireTag.shootCode != at) continue;
				
				// Replace FireTag with cloned FireTag of the replaced Arrow Turret
				Component p_fireTag = fireTag.transform.gameObject.AddComponent(pFireTag);
			    // For FireTag, a field is copied only when both name and type match; shootCode is
			    // assigned separately below.
			    foreach (FieldInfo fireTag_field in typeof(FireTag).GetFields())
			    	foreach (FieldInfo p_fireTag_field in pFireTag.GetFields())
						if (fireTag_field.Name == p_fireTag_field.Name && fireTag_field.FieldType.Equals(p_fireTag_field.FieldType))
				    		p_fireTag_field.SetValue(p_fireTag, fireTag_field.GetValue(fireTag));
				
				
				// Links the new tag to the cloned turret rather than to the original.
				pFireTag.GetField("shootCode").SetValue(p_fireTag, p_at);
				
				// Remove old FireTag
				Destroy(fireTag);
			}
			
			// Add properties
			ATProperties at_properties = at.transform.gameObject.AddComponent<ATProperties>();
			// Random.Range with ints excludes the maximum, so the ID falls in 100–9999 and serves
			// as the GUI window ID.
			at_properties.ID = UnityEngine.Random.Range(100, 10000);
			at_properties.arrowTurret = p_at;
			
			// Remove Turret
			Destroy(at);
		}
		
		foreach(ShrapnelCannon sc in FindObjectsOfType(typeof(ShrapnelCannon)))
		{
			if(sc.transform.gameObject.GetComponent(pShrapnelCannon) != null) continue;
			
			// Replace ShrapnelCannon with cloned ShrapnelCannon
			Component p_sc = sc.transform.gameObject.AddComponent(pShrapnelCannon);
			foreach(FieldInfo sc_field in typeof(ShrapnelCannon).GetFields())
				foreach(FieldInfo p_sc_field in pShrapnelCannon.GetFields())
		    		if(sc_field.Name == p_sc_field.Name)
				 		p_sc_field.SetValue(p_sc, sc_field.GetValue(sc));
			
			// Get FireTags
			foreach(FireTag fireTag in FindObjectsOfType(typeof(FireTag)))
			{
				// Same relinking as for turrets, keyed on shrapnelCannonCode instead.
				if(fireTag.shrapnelCannonCode != sc) continue;
				
				// Replace FireTag with cloned FireTag of the replaced Shrapnel Cannon
				Component p_fireTag = fireTag.transform.gameObject.AddComponent(pFireTag);
			    foreach (FieldInfo fireTag_field in typeof(FireTag).GetFields())
			    	foreach (FieldInfo p_fireTag_field in pFireTag.GetFields())
						if (fireTag_field.Name == p_fireTag_field.Name && fireTag_field.FieldType.Equals(p_fireTag_field.FieldType))
				    		p_fireTag_field.SetValue(p_fireTag, fireTag_field.GetValue(fireTag));
				
				
				pFireTag.GetField("shrapnelCannonCode").SetValue(p_fireTag, p_sc);
				
				// Remove old FireTag
				Destroy(fireTag);
			}
			
			// Add properties
			SCProperties sc_properties = sc.transform.gameObject.AddComponent<SCProperties>();
			sc_properties.ID = UnityEngine.Random.Range(100, 10000);
			sc_properties.shrapnelCannon = p_sc;
			
			// Remove ShrapnelCannon
			Destroy(sc);
		}
	}
	
	/// <summary>
	/// Not called within this class; its IL becomes the FireTag clone's OnTriggerEnter. When it
	/// runs there, this is the clone instance and GetCurrentMethod().DeclaringType is the clone
	/// type, so Ignite is looked up on that type. It returns early for colliders without a
	/// rigidbody and ignites only when the FireController exists and is on fire.
	/// </summary>
	public void _CustomTrigger(Collider other)
	{
		if (other.attachedRigidbody == null)
			return;
		
		var controller = other.attachedRigidbody.GetComponent<FireController>();
		if (controller != null && controller.onFire)
			MethodBase.GetCurrentMethod().DeclaringType.GetMethod("Ignite").Invoke(this, null);
	}
}
