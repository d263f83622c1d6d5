/*
 * Stand-in for the Unity engine (a host program, not rebuilt here): the few UnityEngine members
 * the SDK uses, so it builds and runs outside Unity. Object, Component, Behaviour, MonoBehaviour
 * and GameObject keep Unity's shape: AddComponent runs Awake, SendMessage(name) calls that method on
 * each component, so a small player loop can drive Start, Update and OnApplicationQuit, and
 * Object.Destroy sends OnDisable and OnDestroy as Unity does. Debug writes to the console.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> s_live = new List<Object>();

        protected Object()
        {
            lock (s_live) s_live.Add(this);
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            lock (s_live)
            {
                foreach (Object item in s_live)
                {
                    if (item is T found) return found;
                }
            }

            return null;
        }

        /// <summary>
        /// As in Unity, destroying a GameObject sends OnDisable to its enabled behaviours and then
        /// OnDestroy to every component, after which none of them is found any more.
        /// </summary>
        public static void Destroy(Object item)
        {
            if (item is GameObject owner)
            {
                owner.Destroyed();
            }

            lock (s_live) s_live.Remove(item);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            Invoke(component, "Awake");
            return component;
        }

        internal void Destroyed()
        {
            foreach (Component component in m_components.ToArray())
            {
                if (component is Behaviour behaviour && behaviour.enabled) Invoke(component, "OnDisable");
            }

            SendMessage("OnDestroy");
            foreach (Component component in m_components) Destroy(component);
        }

        public void SendMessage(string methodName)
        {
            foreach (Component component in m_components.ToArray())
            {
                Invoke(component, methodName);
            }
        }

        private static void Invoke(Component component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                Type.EmptyTypes,
                null);
            method?.Invoke(component, null);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAs : Attribute
    {
        public FormerlySerializedAs(string oldName)
        {
            this.oldName = oldName;
        }

        public string oldName { get; }
    }
}
