/*
 * Builds entity type definitions from CLR types and registers them on the owner's entity. The
 * static FromType walks a type: collections and dictionaries resolve to their item or key-value
 * type, types that are neither enums nor objects yield no id, enums become string types with
 * available values, and objects become object types with one property per member. Each member's
 * type is registered before the member's property is added. The generic builder collects
 * properties and available values, and Create hands the assembled definition to the entity under
 * Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
public static class SOLNOTECTypeDefinition
{
	public static string FromType<T>(ICPLLCOwner owner, string id = null) => SOLNOTECTypeDefinition.FromType(owner, typeof(T), id);

	/// <summary>
	/// Registers a type definition for the type with the owner unless it is registered already, and returns its id
	/// </summary>
	public static string FromType(ICPLLCOwner owner, Type type, string id = null)
	{
		// Nullable types are described by their underlying type, so int? and int give the same
		// result.
		var nullable = Nullable.GetUnderlyingType(type) ?? type;
		var itemType = SOLNOTECEntityConvert.itemType(nullable);
		if (null!=itemType)
		{
			// A collection yields its item type's id; an item type equal to the type itself yields
			// null instead of recursing.
			return itemType == nullable ? null : FromType(owner, itemType, null);
		}

		if (SOLNOTECEntityConvert.isDictionary(nullable))
		{
			return FromType(owner, SOLNOTECEntityConvert.keyValueType(nullable) ?? typeof(object), null);
		}

		if (!nullable.IsEnum&&!SOLNOTECEntityConvert.isObject(nullable))
		{
	return null;
		}

		id = id ?? SOLNOTECEntityConvert.typeId(nullable);

		// A type seen before keeps its first definition and is not built again.
		if (owner.TypeDefinitions.ContainsKey(id) || isRegistered(owner, id))
		{
			return id;
		}

		if (nullable.IsEnum)
		{
			var td = new SOLNOTECTypeDefinition<string>(owner, id, nullable);
			td.AddEnumAvailableValues(nullable);
			owner.TypeDefinitions[id] = td;
			td.Create();

			return id;
		}

		var definition = new SOLNOTECTypeDefinition<object>(owner, id, nullable);
		// Stored before its members are walked, so a member that refers back to this type finds
		// the id at the ContainsKey check instead of recursing without end.
		owner.TypeDefinitions[id] = definition;
		foreach (var member in SOLNOTECEntityConvert.members(nullable))
		{
			var memberType = SOLNOTECEntityConvert.memberType(member.Value);
			// Registers nested types first; the returned id is discarded because AddProperty
			// derives the reference again from the type.
			_ = SOLNOTECTypeDefinition.FromType(owner, memberType, null);
			definition.AddProperty(member.Key, memberType);
		}

		// Create runs after every property has been added, because it copies the property list at
		// that moment.
		definition.Create();
		return id;
	}

	private static bool isRegistered(ICPLLCOwner owner, string id) => SOLNOTECEntityConvert.find(SOLNOTECEntityConvert.lookupFor(owner), id) != null;
}

/// <summary>
/// A type definition builder that adds the type to the owner's entity
/// </summary>
public class SOLNOTECTypeDefinition<T> : ICPLLCTypeDefinition
{
	/// <summary>
	/// Leaves the owner, the entity and both lists unset; AddProperty creates its list when it is
	/// missing.
	/// </summary>
	public SOLNOTECTypeDefinition()
	{
	}

	public SOLNOTECTypeDefinition(ICPLLCOwner owner, string name) : this(owner, name, null)
	{
	}

	public SOLNOTECTypeDefinition(ICPLLCOwner owner, string name, Type type)
	{
		setOwner(owner);

		Name = name;
		// The entity is taken from the owner once, here, and Create and Remove work on this
		// entity.
		setEntity(getOwner().Entity);
		setDefinedType(type);

		_properties = new List<KeyValuePair<string, DriverEntityPropertyDefinition>>();
		_availableValues = new List<DriverEntityAvailableValue>();
	}

	private Action<string> console;

	public Action<string, Exception> onException;

	public Action<string, IDictionary<string, DriverEntityValue>> onExecuted;

	private string typeName;

	private ReflectedAttributeDriverEntity entity;

	private ICPLLCOwner owner;

	private DelegateCommandInstance command;

	private Type definedType;

	private List<KeyValuePair<string, DriverEntityPropertyDefinition>> propertyList;

	private List<DriverEntityAvailableValue> availableValueList;

	public Action<string> onConsole
	{
		get
		{
			// The hook is hidden unless the owner reports testing; with no owner, false==null is
			// false and the hook is returned.
			if(false==getOwner()?.isTesting)
	{
	return null;
	}
			return console;
		}
		set
		{
	console=value;
		}
	}

	public string Name
	{
		get
		{
			return typeName;
		}
		set
		{
	typeName=value;
		}
	}

	internal ReflectedAttributeDriverEntity getEntity()
	{
		return entity;
	}

	internal void setEntity(ReflectedAttributeDriverEntity value)
	{
		entity = value;
	}

	internal ICPLLCOwner getOwner()
	{
		return owner;
	}

	internal void setOwner(ICPLLCOwner value)
	{
		owner = value;
	}

	internal DelegateCommandInstance getCommand()
	{
		return command;
	}

	internal void setCommand(DelegateCommandInstance value)
	{
		command = value;
	}

	internal Type getDefinedType()
	{
		return definedType;
	}

	internal void setDefinedType(Type value)
	{
		definedType = value;
	}

	public List<KeyValuePair<string, DriverEntityPropertyDefinition>> _properties
	{
		get
		{
			return propertyList;
		}
		set
		{
	propertyList=value;
		}
	}

	public List<DriverEntityAvailableValue> _availableValues
	{
		get
		{
			return availableValueList;
		}
		set
		{
	availableValueList=value;
		}
	}

	public override string ToString()
	{
		return "TypeDefinition[" + Name + "]";
	}

	public void AddEnumAvailableValues<T1>()
	{
		this.onConsole?.Invoke("TypeDefinition " + Name + " AddEnumAvailableValues");

		AddEnumAvailableValues(typeof(T1));
	}

	/// <summary>
	/// Adds the names of the enum as available values, by their wire value where the member has one
	/// </summary>
	public void AddEnumAvailableValues(Type enumType)
	{
		this.onConsole?.Invoke("TypeDefinition " + Name + " AddEnumAvailableValues " + enumType.Name);

		// A member with a wire value uses that value as both value and label; a member without one
		// goes through AddAvailableValues, which uses its camelCase result as the value and the
		// name itself as the label.
		foreach (var name in Enum.GetNames(enumType))
		{
			var wire = SOLNOTECEntityConvert.wireValue(enumType, name);
			if (null==wire)
			{
				AddAvailableValues(new List<string>{name});
				continue;
			}

			_availableValues.Add(new DriverEntityAvailableValue(wire, new DriverEntityLocalizedString(wire, null), false));
		}
	}

	public void AddAvailableValues(List<string> availableValues)
	{
		this.onConsole?.Invoke("TypeDefinition " + Name + " AddAvailableValues");

		foreach (var availableValue in availableValues)
		{
			var value = SOLNOTECEntityConvert.camelCase(availableValue);
			var localizedString = new DriverEntityLocalizedString(availableValue, null);
			_availableValues.Add(new DriverEntityAvailableValue(value, localizedString, false));
		}
	}

	public void AddProperty(string name, string typeRef)
	{
		this.onConsole?.Invoke("TypeDefinition " + Name + " AddProperty " + name + " " + typeRef);

		if (null==_properties)
		{
			_properties = new List<KeyValuePair<string, DriverEntityPropertyDefinition>>();
		}

		// Refers to another type definition by id only, with no inline type, range or available
		// values.
		var value = new DriverEntityPropertyDefinition(default(DriverEntityLocalizedString), typeRef, null, null, null, null, null);
		_properties.Add(new KeyValuePair<string, DriverEntityPropertyDefinition>(name, value));
	}

	public void AddProperty<T1>(string name, string typeRef = null, string itemTypeRef = null, string rangeProperty = null, string relativeRange = null, string availableValues = null, string units = null)
	{
		AddProperty(name, typeof (T1), typeRef, itemTypeRef, rangeProperty, relativeRange, availableValues, units);
	}

	public void AddProperty(string name, Type type, string typeRef = null, string itemTypeRef = null, string rangeProperty = null, string relativeRange = null, string availableValues = null, string units = null)
	{
		this.onConsole?.Invoke("TypeDefinition " + Name + " AddProperty " + name + " " + type.Name);

		if (null==_properties)
		{
			_properties = new List<KeyValuePair<string, DriverEntityPropertyDefinition>>();
		}

		// describe yields the value type, the item value type, and the type and item-type ids;
		// explicit typeRef and itemTypeRef arguments override those ids.
		SOLNOTECEntityConvert.describe(type, out var valueType, out var itemValueType, out var typeId, out var itemTypeId);

		typeId = typeRef ?? typeId;
		itemTypeId = itemTypeRef ?? itemTypeId;

		// An inline definition is built only when no type id is known; with an id the property
		// just refers to that registered type, and units are then not used.
		var typeDefinition = null==typeId ? new DriverEntityTypeDefinition(valueType, itemValueType, itemTypeId, null, units, null, null) : null;

		var driverEntityPropertyDefinition = new DriverEntityPropertyDefinition(default(DriverEntityLocalizedString), typeId, typeDefinition, rangeProperty, relativeRange, null, availableValues);

		_properties.Add(new KeyValuePair<string, DriverEntityPropertyDefinition>(name, driverEntityPropertyDefinition));

		this.onConsole?.Invoke(string.Format("TypeDefinition {0} property {1}: {2} {3} {4} {5}", Name, name, valueType, itemValueType, typeId, itemTypeId));
	}

	public void Create()
	{
		this.onConsole?.Invoke("TypeDefinition " + Name + " Create");

		// Empty lists become null, so the definition carries no properties or values; ToDictionary
		// throws if two properties share a name.
		var properties = (_properties.Count == 0 ? null : _properties?.ToDictionary(kp => kp.Key, kp => kp.Value));
		var availableValues = (_availableValues.Count == 0 ? null : _availableValues?.ToList());
		// T, which FromType sets to string for enums and to object for objects, decides the value
		// type through SOLNOTECGetType.
		var valueType = SOLNOTECGetType.getPropertyType<T>();
		var typeDefinition = new DriverEntityTypeDefinition(SOLNOTECGetType.getDriverEntityValueType<T>(getOwner(), valueType), default(DriverEntityValueType), null, null, null, availableValues, properties);
		var typeInstance = new CPLLCSDKEntityTypeInstance(typeDefinition, getDefinedType());
		// Registered under Name, which Remove later uses to take the definition off the entity.
		getEntity().AddTypeReference(Name, typeInstance);

		this.onConsole?.Invoke("TypeDefinition " + Name + " created");
	}

	public void Remove()
	{
		this.onConsole?.Invoke("TypeDefinition " + Name + " Remove");

		getEntity().RemoveTypeReference(Name);
	}
}
}
