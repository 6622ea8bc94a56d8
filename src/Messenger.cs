/*
 * Dispatches messages in two ways. Four typed events carry delivery, ware, home and workplace
 * requests and are raised only when subscribed. A map from message type to registered handlers
 * serves all other types. Generic dispatch keys on the compile-time type argument, so a message
 * sent as a base type reaches only handlers registered for that base type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Messenger
{
	public Messenger()
	{
		this.genericMessageMap = new Dictionary<Type, List<Delegate>>();
	}

	public void SendRequestDelivery(Delivery msg)
	{
		Action<Delivery> action = this.requestDelivery;
		if (action != null)
		{
			action(msg);
		}
	}

	public void SendRequestWare(WareRequest msg)
	{
		Action<WareRequest> action = this.requestWare;
		if (action != null)
		{
			action(msg);
		}
	}

	public void SendRequestHome(HomeRequest msg)
	{
		Action<HomeRequest> action = this.requestHome;
		if (action != null)
		{
			action(msg);
		}
	}

	public void SendRequestWorkplace(WorkplaceRequest msg)
	{
		Action<WorkplaceRequest> action = this.requestWorkplace;
		if (action != null)
		{
			action(msg);
		}
	}

	public void RegisterToMessageTypeOf<T>(Action<T> messageHandler)
	{
		Type messageType = typeof(T);
		if (!this.genericMessageMap.ContainsKey(messageType))
		{
			this.genericMessageMap.Add(messageType, new List<Delegate>());
		}
		if (messageHandler == null)
		{
			Debug.LogError("MessageHandler is null?");
		}
		this.genericMessageMap[messageType].Add(messageHandler);
	}

	public void UnregisterToMessageTypeOf<T>(Action<T> messageHandler)
	{
		Type messageType = typeof(T);
		if (!this.genericMessageMap.ContainsKey(messageType))
		{
			this.genericMessageMap.Add(messageType, new List<Delegate>());
		}
		// Unknown types get an empty list first, so the removal below always has a list to work
		// on.
		this.genericMessageMap[messageType].Remove(messageHandler);
	}

	public void SendMessageOfType<T>(T message)
	{
		Type messageType = typeof(T);
		if (!this.genericMessageMap.ContainsKey(messageType))
		{
			return;
		}
		// A copy of the list is enumerated, so a handler that registers or unregisters for the
		// same type during dispatch does not disturb the dispatch in progress.
		foreach (Delegate handler in this.genericMessageMap[messageType].ToArray())
		{
			// Handlers are stored as Delegate and called through reflection, with the message as
			// the only argument.
			handler.DynamicInvoke(new object[]
			{
				message
			});
		}
	}

	public void UnregisterAllMessagesForObject(object targetObject)
	{
		foreach (List<Delegate> handlers in this.genericMessageMap.Values)
		{
			// Matches on the delegate's target instance, so handlers bound to other instances are
			// kept.
			handlers.RemoveAll((Delegate x) => x.Target == targetObject);
		}
	}

	public event Action<Delivery> requestDelivery;

	public event Action<WareRequest> requestWare;

	public event Action<HomeRequest> requestHome;

	public event Action<WorkplaceRequest> requestWorkplace;

	private Dictionary<Type, List<Delegate>> genericMessageMap;
}
