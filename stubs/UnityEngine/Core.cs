// Unity 替身(stand-in for Unity):场景对象、MonoBehaviour,以及扮演 Unity 的帧循环
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>添加组件;MonoBehaviour 立即收到 Awake</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Application.Add(behaviour);
            }
            return component;
        }
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal enum RotationOrder { OrderXYZ, OrderXZY, OrderYZX, OrderYXZ, OrderZXY, OrderZYX }

        private readonly List<Transform> children = new List<Transform>();
        private Vector3 inspectorAngles = Vector3.zero;//检视面板上的角度,保持设置时的值
        private Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            // Only the parent and child lists change here; Unity's SetParent by default also
            // adjusts the local values so that the world pose stays the same.
            parent = newParent;
            newParent?.children.Add(this);
        }
        public Vector3 localEulerAngles
        {
            // Returns exactly the angles last set; Unity derives localEulerAngles from the stored
            // rotation, so a read there can differ from what was written.
            get => inspectorAngles;
            set { inspectorAngles = value; localRotation = Quaternion.Euler(value); }
        }
        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
        public Vector3 right => rotation * Vector3.right;

        //Unity 的非公开成员,TransformProperty 通过反射读取检视面板角度
        internal RotationOrder rotationOrder => RotationOrder.OrderZXY;
        internal Vector3 GetLocalEulerAngles(RotationOrder order) => inspectorAngles;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal double due;
        internal bool stopped;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
        internal readonly List<KeyValuePair<string, double>> invokes = new List<KeyValuePair<string, double>>();
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        public void Invoke(string methodName, float time)
        {
            lock (invokes) invokes.Add(new KeyValuePair<string, double>(methodName, Application.Now + time));
        }
        public void CancelInvoke(string methodName)
        {
            lock (invokes) invokes.RemoveAll(i => i.Key == methodName);
        }
        /// <summary>启动协程:立即运行到第一个 yield</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { routine = routine };
            routines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }
        public void StopAllCoroutines()
        {
            routines.ForEach(r => r.stopped = true);
            routines.Clear();
        }

        internal void Step(Coroutine coroutine)
        {
            bool more = false;
            try { more = coroutine.routine.MoveNext(); }
            catch (Exception e) { Debug.LogError(e); }
            if (coroutine.stopped)
            {
                return;
            }
            if (!more)
            {
                routines.Remove(coroutine);
                return;
            }
            coroutine.due = coroutine.routine.Current is WaitForSeconds wait ? Application.Now + wait.seconds : 0;
        }

        /// <summary>按名字调用消息(不论访问级别),异常照 Unity 的做法记录后继续</summary>
        internal void Call(string methodName)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    continue;
                }
                try { method.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
                return;
            }
        }
    }

    /// <summary>
    /// 应用;帧循环(RunFrame/Run/Quit)扮演 Unity 的角色
    /// </summary>
    public static class Application
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static volatile bool quitting;

        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Invoke delays and WaitForSeconds are timed here by a wall-clock Stopwatch, while Unity
        /// times them in scaled game time.
        /// </summary>
        internal static double Now => clock.Elapsed.TotalSeconds;

        internal static void Add(MonoBehaviour behaviour)
        {
            lock (behaviours) behaviours.Add(behaviour);
            behaviour.Call("Awake");
        }

        /// <summary>运行一帧:Start、Update、到期的 Invoke 与协程</summary>
        public static void RunFrame()
        {
            Input.NextFrame();
            MonoBehaviour[] all;
            lock (behaviours) all = behaviours.ToArray();
            foreach (MonoBehaviour behaviour in all.Where(b => !quitting && b.gameObject.activeInHierarchy))
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Call("Start");
                }
                behaviour.Call("Update");
            }
            // Invokes and coroutines run here even for inactive objects, unlike Unity, where
            // deactivating a GameObject stops its coroutines.
            foreach (MonoBehaviour behaviour in all.Where(b => !quitting))
            {
                KeyValuePair<string, double>[] due;
                lock (behaviour.invokes)
                {
                    due = behaviour.invokes.Where(i => i.Value <= Now).ToArray();
                    behaviour.invokes.RemoveAll(due.Contains);
                }
                foreach (KeyValuePair<string, double> invoke in due)
                {
                    behaviour.Call(invoke.Key);
                }
                foreach (Coroutine coroutine in behaviour.routines.ToArray())
                {
                    if (!coroutine.stopped && coroutine.due <= Now)
                    {
                        behaviour.Step(coroutine);
                    }
                }
            }
        }

        /// <summary>按 targetFrameRate 循环运行帧,直到 Quit</summary>
        public static void Run()
        {
            while (!quitting)
            {
                double start = Now;
                RunFrame();
                // A targetFrameRate of -1 or 0 runs at 60 frames per second here, while Unity
                // treats -1 as the platform's default rate.
                double rest = 1.0 / (targetFrameRate > 0 ? targetFrameRate : 60) - (Now - start);
                if (rest > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(rest));
                }
            }
        }

        /// <summary>退出:先 OnApplicationQuit,再 OnDestroy</summary>
        public static void Quit()
        {
            if (quitting)
            {
                return;
            }
            quitting = true;
            MonoBehaviour[] all;
            lock (behaviours) all = behaviours.ToArray();
            foreach (MonoBehaviour behaviour in all) behaviour.Call("OnApplicationQuit");
            foreach (MonoBehaviour behaviour in all) behaviour.Call("OnDestroy");
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>替身自有:下一帧按下按键</summary>
        public static void PressKey(KeyCode key)
        {
            lock (pressed) pressed.Add(key);
        }
        internal static void NextFrame()
        {
            lock (pressed)
            {
                down = new HashSet<KeyCode>(pressed);
                pressed.Clear();
            }
        }
    }

    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    public static class Debug
    {
        private static readonly object gate = new object();
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);
        private static void Write(string level, object message)
        {
            lock (gate) Console.Error.WriteLine(level + message);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }
}
