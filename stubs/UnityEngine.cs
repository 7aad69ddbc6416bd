// Stand-in for the Unity engine, which is not here: only what the mod, the game stand-in and the
// example call. Each GUI control prints a line of what it shows. StandIn runs frames and clicks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal static List<Object> live = new List<Object>(), destroyed = new List<Object>();

		public Object()
		{
			live.Add(this);
		}

		public static Object[] FindObjectsOfType(Type type)
		{
			return live.Where(type.IsInstanceOfType).ToArray();
		}

		public static void Destroy(Object obj)
		{
			destroyed.Add(obj);
		}
	}

	public class GameObject : Object
	{
		internal List<Component> components = new List<Component>();
		public Transform transform;

		public GameObject()
		{
			transform = AddComponent<Transform>();
		}

		/// <summary>
		/// Unity calls Awake as a component is added; this stub calls nothing here, leaving Start
		/// and Update to the next RunFrame.
		/// </summary>
		public Component AddComponent(Type type)
		{
			Component component = (Component)Activator.CreateInstance(type);
			component.gameObject = this;
			components.Add(component);
			return component;
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component GetComponent(Type type)
		{
			return components.FirstOrDefault(type.IsInstanceOfType);
		}

		public T GetComponent<T>() where T : Component
		{
			return (T)GetComponent(typeof(T));
		}

		/// <summary>
		/// A method no component has is skipped silently here; Unity by default logs an error when
		/// nothing receives the message.
		/// </summary>
		public void SendMessage(string methodName, object value)
		{
			foreach (Component component in components.ToArray())
				component.Call(methodName, value);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject;
		public Transform transform { get { return gameObject.transform; } }

		public T GetComponent<T>() where T : Component
		{
			return gameObject.GetComponent<T>();
		}

		internal void Call(string methodName, params object[] args)
		{
			MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (method != null)
				method.Invoke(this, args);
		}
	}

	public class Transform : Component { }
	public class Rigidbody : Component { }

	public class Collider : Component
	{
		public Rigidbody attachedRigidbody;
	}

	public class MonoBehaviour : Component
	{
		internal bool started;
		internal List<IEnumerator> coroutines = new List<IEnumerator>();

		// Runs to the first yield at once; the player loop resumes it once a frame.
		public void StartCoroutine(IEnumerator routine)
		{
			if (routine.MoveNext())
				coroutines.Add(routine);
		}
	}

	public static class Time
	{
		public static float deltaTime;
	}

	public static class Random
	{
		static System.Random random = new System.Random();

		public static int Range(int min, int max)
		{
			return random.Next(min, max);
		}
	}

	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
	}

	public static class GUI
	{
		public delegate void WindowFunction(int id);

		static Rect window;
		internal static float[] click;

		public static Rect Window(int id, Rect rect, WindowFunction func, string title)
		{
			Console.WriteLine("[" + title + "]");
			window = rect;
			func(id);
			return rect;
		}

		// The click's x inside the control, or -1.
		static float Clicked(Rect r)
		{
			if (click == null)
				return -1;
			float x = click[0] - window.x - r.x, y = click[1] - window.y - r.y;
			return x >= 0 && x < r.width && y >= 0 && y < r.height ? x : -1;
		}

		public static void Label(Rect position, string text)
		{
			Console.WriteLine("  " + text);
		}

		public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
		{
			float x = Clicked(position);
			if (x >= 0)
				value = leftValue + x / position.width * (rightValue - leftValue);
			Console.WriteLine("  <" + leftValue + " .. " + value + " .. " + rightValue + ">");
			return value;
		}

		public static bool Toggle(Rect position, bool value, string text)
		{
			if (Clicked(position) >= 0)
				value = !value;
			Console.WriteLine("  [" + (value ? "x" : " ") + "] " + text);
			return value;
		}

		/// <summary>
		/// Empty here, so the window never moves and Window returns its rect unchanged; in Unity a
		/// drag moves it.
		/// </summary>
		public static void DragWindow() { }
	}

	public static class StandIn
	{
		public static void Click(float x, float y)
		{
			GUI.click = new float[] { x, y };
		}

		public static void RunFrame(float deltaTime)
		{
			Time.deltaTime = deltaTime;
			MonoBehaviour[] behaviours = Object.live.OfType<MonoBehaviour>().ToArray();
			foreach (MonoBehaviour behaviour in behaviours)
			{
				if (!behaviour.started)
					behaviour.Call("Start");
				behaviour.started = true;
				behaviour.Call("Update");
			}
			foreach (MonoBehaviour behaviour in behaviours)
				foreach (IEnumerator routine in behaviour.coroutines.ToArray())
					if (!routine.MoveNext())
						behaviour.coroutines.Remove(routine);
			// Called once a frame here; Unity calls OnGUI once per GUI event, several times a
			// frame.
			foreach (MonoBehaviour behaviour in behaviours)
				behaviour.Call("OnGUI");
			GUI.click = null;
			foreach (Object obj in Object.destroyed)
			{
				Object.live.Remove(obj);
				(obj as Component)?.gameObject.components.Remove((Component)obj);
			}
			Object.destroyed.Clear();
		}
	}
}
