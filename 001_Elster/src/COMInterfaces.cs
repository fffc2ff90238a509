/*
 * Declares the contracts that the Elster object model exposes to COM: keyed collections such as
 * Bundeslaender, EUERen and Eigenschaften, and the items they hold, most of which carry a Felder
 * collection. The collections share one shape: Clear, Count, an indexer and GetValuesEnumerator.
 * Interfaces marked ComVisible(true) carry a fixed Guid so their COM identity stays the same
 * across builds. IBereitstellung and IBereitstellungen are ComVisible(false) and stay .NET-only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
	[ComVisible(false)]
	public interface IBereitstellung
	{
		Felder Felder { get; }
	}

	[ComVisible(false)]
	public interface IBereitstellungen
	{
		void Clear();

		int Count { get; }

		/// <summary>
		/// DispId -4 is the standard COM new-enumerator id, which lets scripting clients walk the
		/// collection's values with For Each.
		/// </summary>
		[DispId(-4)]
		IEnumerator GetValuesEnumerator();

		/// <summary>
		/// The index defaults to 0, so COM callers may pass only the key and reach the first entry
		/// stored under it.
		/// </summary>
		Bereitstellung this[string key, int index = 0] { get; set; }
	}

	[ComVisible(true)]
	[Guid("8E59B0E7-4614-4E93-B567-4F24A372A8AA")]
	public interface IBundeslaender
	{
		void Clear();

		int Count { get; }

		[DispId(-4)]
		IEnumerator GetValuesEnumerator();

		Bundesland this[string key] { get; set; }
	}

	[ComVisible(true)]
	[Guid("BFA58B9D-53A1-4F2F-93AE-66DA2D083F3B")]
	public interface IBundesland
	{
		Finanzaemter Finanzaemter { get; set; }
	}

	[ComVisible(true)]
	[Guid("0F3A59C6-9BCA-4EE0-AE09-E9EB66F48995")]
	public interface IDatei
	{
		Felder Felder { get; set; }
	}

	[ComVisible(true)]
	[Guid("F29A6300-A9DB-4A79-820D-818E0938AD4A")]
	public interface IDateien
	{
		int Count { get; }

		string AnzahlLizenzen { get; set; }

		string Hauptdatei { get; set; }

		void Clear();

		bool Hinzufuegen(string datei);

		bool Zusammenfuehren();

		[DispId(-4)]
		IEnumerator GetValuesEnumerator();
	}

	[ComVisible(true)]
	[Guid("A6EA1AD0-FAD1-4AEF-9E0A-4040A3CA361E")]
	public interface IDatenabholung
	{
		Felder Felder { get; set; }
	}

	[ComVisible(true)]
	[Guid("F8A09F1C-B0BC-4337-B49E-4522654C3CC1")]
	public interface IDatenteil
	{
		Felder Felder { get; set; }

		NutzdatenBloecke NutzdatenBloecke { get; }
	}

	[ComVisible(true)]
	[Guid("F9BEB541-F6CA-4DC5-9D06-E7BCD289E85A")]
	public interface IEUER
	{
		Felder Felder { get; }
	}

	[ComVisible(true)]
	[Guid("6C594B46-40A1-4DA5-BF01-8CAEA4A546C7")]
	public interface IEUERen
	{
		void Clear();

		int Count { get; }

		[DispId(-4)]
		IEnumerator GetValuesEnumerator();

		EUER this[string key, int index = 0] { get; set; }
	}

	[ComVisible(true)]
	[Guid("520EF43F-A04C-433F-8C37-7A3B7098296A")]
	public interface IEigenschaft
	{
		string Wert { get; set; }
	}

	[ComVisible(true)]
	[Guid("24744E1A-8696-4E3C-90B2-D18DEBBEA602")]
	public interface IEigenschaften
	{
		void Clear();

		int Count { get; }

		[DispId(-4)]
		IEnumerator GetValuesEnumerator();

		Eigenschaft this[string key, int index = 0] { get; set; }
	}
}
