/*
 * Keeps per-type style sets on a style context and resolves which UIStyle a control uses in each
 * interaction mode. The extension methods read and write the context's ClassStyleSets map, keyed
 * by Type. Each UIStyle_Set holds up to five mode styles, and an unset mode falls back along a
 * chain that ends at Normal.
 */
using System;

namespace lorriRo
{
	public static class UIStyleExt
	{
		public static UIStyle_Set GetStyleSet(this IStyleContext context, Type theClass)
		{
			// When theClass has no entry, TryGetValue leaves style at its default, so the caller
			// gets null rather than an exception.
			_ = context.ClassStyleSets.TryGetValue(theClass, out var style);
			return style;
		}
		public static void SetStyleSet(this IStyleContext context, Type theClass, UIStyle_Set value)
		{
			// The indexer adds or replaces, so a second call for the same type overwrites the
			// earlier set.
			context.ClassStyleSets[theClass] = value;
		}
		public static UIStyle_Set GetStyleSetImplied(this IStyleContext context, Type theClass)
		{
			return context.GetStyleSet(theClass);
		}
		public static UIStyle_Set GetOrCreateStyleSet(this IStyleContext context, Type theClass)
		{
			if (!context.ClassStyleSets.TryGetValue(theClass, out var styleSet))
			{
				_ = theClass.Name;

				context.ClassStyleSets[theClass] = styleSet;
			}
			return styleSet;
		}
	}

	public class UIStyle_Set
	{
		public readonly string Name;			// Purely informational

		// The backing fields are intentionally hidden so we can supply defaults (see below)
		private UIStyle _Normal;
		private UIStyle _Disabled;
		private UIStyle _Hovered;
		private UIStyle _Focused;
		private UIStyle _Pressed;

		/// <summary>
		/// Fallback chain: Disabled and Hovered use Normal, Focused uses Hovered, and Pressed uses
		/// Focused. With only Normal N and Hovered H set, Pressed resolves through Focused to
		/// Hovered, giving H.
		/// </summary>
		public UIStyle Normal
		{
			get => _Normal;
			set => _SetStyleForMode(value, UIMode.Normal);
		}
		public UIStyle Disabled
		{
			get => _Disabled ?? _Normal;
			set => _Disabled = value;
		}
		public UIStyle Hovered
		{
			get => _Hovered ?? _Normal;
			set => _Hovered = value;
		}
		public UIStyle Focused
		{
			get => _Focused ?? Hovered;
			set => _Focused = value;
		}
		public UIStyle Pressed
		{
			get => _Pressed ?? Focused;
			set => _Pressed = value;
		}

		/// <summary>
		/// True only when a mode other than Normal was set explicitly; styles reached through
		/// fallback do not count.
		/// </summary>
		public bool HasModes =>
			_Disabled != null ||
			_Hovered != null ||
			_Focused != null ||
			_Pressed != null ||
			false;

		public UIStyle_Set(string name, UIStyle normal,
			UIStyle disabled = null, UIStyle hovered = null, UIStyle focused = null, UIStyle pressed = null
		)
		{
			Name = name;
			Normal = normal;
			Disabled = disabled;
			Hovered = hovered;
			Focused = focused;
			Pressed = pressed;
		}

		void _SetStyleForMode(UIStyle style, UIMode mode)
		{
			switch (mode)
			{
				case UIMode.Normal:		_Normal = style; break;
				case UIMode.Disabled:	_Disabled = style; break;
				case UIMode.Hovered:	_Hovered = style; break;
				case UIMode.Focused:	_Focused = style; break;
				case UIMode.Pressed:	_Pressed = style; break;

				default:
					Log.CodingError($"UIStyle_Set.SetStyle() - unsupported Mode: {mode} vs {style}");
					break;
			}
		}

		public UIStyle GetCustomMode(UIMode mode)
		{
			switch (mode)
			{
				// Returns the raw fields, so an unset mode yields null instead of its fallback
				// style.
				case UIMode.Normal:		return _Normal;		// DO NOT return "Normal" !!!
				case UIMode.Disabled:   return _Disabled;
				case UIMode.Hovered:	return _Hovered;
				case UIMode.Focused:	return _Focused;
				case UIMode.Pressed:	return _Pressed;

				default:
					Log.CodingError($"UIStyle_Set.GetCustomMode() - unsupported mode: {mode}");
					return Normal;
			}
		}
		public UIStyle GetStyleForMode(UIMode mode)
		{
			switch (mode)
			{
				case UIMode.Normal:	return Normal;
				case UIMode.Disabled:	return Disabled;
				case UIMode.Hovered:	return Hovered;
				case UIMode.Focused:	return Focused;
				case UIMode.Pressed:	return Pressed;

				default:
					Log.CodingError($"UIStyle_Set.GetStyle() - unsupported mode: {mode}");
					return Normal;
			}
		}

		public UIStyle_Set Clone(string newName)
		{
			// Copies the resolved getters, so fallback styles become explicit in the clone; with a
			// non-null Normal, every mode is set there and HasModes is true.
			return new UIStyle_Set(
				newName,
				_CloneMode(Normal),
				_CloneMode(Disabled),
				_CloneMode(Hovered),
				_CloneMode(Focused),
				_CloneMode(Pressed)
			);
		}

		private UIStyle _CloneMode(UIStyle style)
		{
			return style?.Clone();
		}
	}
}
