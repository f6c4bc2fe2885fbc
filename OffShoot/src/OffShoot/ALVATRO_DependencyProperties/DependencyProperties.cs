/*
 * Attached properties that set one side of an element's Margin or of a control's Padding at a
 * time, plus a freezable holder for a single string value. Each of the four sides has a registered
 * attached property, a static setter and a change callback. Both the setter and the callback copy
 * the current Thickness, replace one side and assign it back, so the other three sides are kept.
 * Margin acts on any FrameworkElement and Padding only on a Control; other elements are left as
 * they are. ValueHolder keeps its string in a dependency property and can be copied as a
 * Freezable.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace OffShoot.ALVATRO_DependencyProperties
{
	/// <summary>
	/// Sets margin sides one at a time; for example, a margin of 1,2,3,4 with Left set to 10
	/// becomes 10,2,3,4.
	/// </summary>
	public class Margin
	{
		/// <summary>
		/// The change callback runs when the value changes through the property system, for example
		/// from a binding or a style setter.
		/// </summary>
		public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached(
			"Left",
			typeof(double),
			typeof(Margin),
			new PropertyMetadata(OnLeftPropertyChanged));

		/// <summary>
		/// Writes Margin directly and stores no value in LeftProperty, so this call does not raise
		/// OnLeftPropertyChanged.
		/// </summary>
		public static void SetLeft(UIElement element, Double value)
		{
			if (element is FrameworkElement frameworkElement)
			{
				var oldThickness = frameworkElement.Margin;
				frameworkElement.Margin = new Thickness(value, oldThickness.Top, oldThickness.Right, oldThickness.Bottom);
			}
		}

		public static double GetLeft(UIElement element)
		{			
			return 0;
		}

		private static void OnLeftPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			if (obj is FrameworkElement frameworkElement)
			{
				// The cast throws if the new value is not a double; the empty catch then leaves
				// the margin as it was.
				try
				{
					var oldThickness = frameworkElement.Margin;
					// Thickness is a struct, so this edits a local copy; the margin changes only
					// when the copy is assigned back on the next line.
					oldThickness.Left = (double)args.NewValue;
					frameworkElement.Margin = oldThickness;
				}
				catch
				{
				}
			}
		}

		public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached(
			"Top",
			typeof(double),
			typeof(Margin),
			new PropertyMetadata(OnTopPropertyChanged));

		/// <summary>
		/// Same pattern as SetLeft for the Top side: the margin is written directly and TopProperty
		/// keeps no value.
		/// </summary>
		public static void SetTop(UIElement element, Double value)
		{
			if (element is FrameworkElement frameworkElement)
			{
				var oldThickness = frameworkElement.Margin;
				frameworkElement.Margin = new Thickness(oldThickness.Left, value, oldThickness.Right, oldThickness.Bottom);
			}
		}

		public static double GetTop(UIElement element)
		{			
			return 0;
		}

		private static void OnTopPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{			
			if (obj is FrameworkElement frameworkElement)
			{
				try
				{
					var oldThickness = frameworkElement.Margin;
					oldThickness.Top = (double)args.NewValue;
					frameworkElement.Margin = oldThickness;
				}
				catch
				{
				}
			}
		}

		public static readonly DependencyProperty RightProperty = DependencyProperty.RegisterAttached(
			"Right",
			typeof(double),
			typeof(Margin),
			new PropertyMetadata(OnRightPropertyChanged));

		public static void SetRight(UIElement element, Double value)
		{
			if (element is FrameworkElement frameworkElement)
			{
				var oldThickness = frameworkElement.Margin;
				frameworkElement.Margin = new Thickness(oldThickness.Left, oldThickness.Top, value, oldThickness.Bottom);
			}
		}

		public static double GetRight(UIElement element)
		{			
			return 0;
		}

		private static void OnRightPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{			
			if (obj is FrameworkElement frameworkElement)
			{
				try
				{
					var oldThickness = frameworkElement.Margin;
					oldThickness.Right = (double)args.NewValue;
					frameworkElement.Margin = oldThickness;
				}
				catch
				{
				}
			}
		}

		public static readonly DependencyProperty BottomProperty = DependencyProperty.RegisterAttached(
			"Bottom",
			typeof(double),
			typeof(Margin),
			new PropertyMetadata(OnBottomPropertyChanged));

		public static void SetBottom(UIElement element, Double value)
		{
			if (element is FrameworkElement frameworkElement)
			{
				var oldThickness = frameworkElement.Margin;
				frameworkElement.Margin = new Thickness(oldThickness.Left, oldThickness.Top, oldThickness.Right, value);
			}
		}

		public static double GetBottom(UIElement element)
		{			
			return 0;
		}

		private static void OnBottomPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{			
			if (obj is FrameworkElement frameworkElement)
			{
				try
				{
					var oldThickness = frameworkElement.Margin;
					oldThickness.Bottom = (double)args.NewValue;
					frameworkElement.Margin = oldThickness;
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Padding exists only on Control, so every setter and callback here ignores other elements,
	/// such as a Border, even though Border has its own Padding.
	/// </summary>
	public class Padding
	{
		public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached(
			"Left",
			typeof(double),
			typeof(Padding),
			new PropertyMetadata(OnLeftPropertyChanged));

		/// <summary>
		/// Like Margin.SetLeft, this changes Padding directly without storing a value in
		/// LeftProperty; for example, a padding of 5,5,5,5 with Left set to 0 becomes 0,5,5,5.
		/// </summary>
		public static void SetLeft(UIElement element, Double value)
		{
			if (element is Control control)
			{
				var oldThickness = control.Padding;
				control.Padding = new Thickness(value, oldThickness.Top, oldThickness.Right, oldThickness.Bottom);
			}
		}

		public static double GetLeft(UIElement element)
		{
			return 0;
		}

		private static void OnLeftPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{			
			if (obj is Control control)
			{
				try
				{
					var oldThickness = control.Padding;
					// Padding is also a Thickness struct, so the copy must be assigned back for
					// the change to take effect.
					oldThickness.Left = (double)args.NewValue;
					control.Padding = oldThickness;
				}
				catch
				{
				}
			}
		}

		public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached(
			"Top",
			typeof(double),
			typeof(Padding),
			new PropertyMetadata(OnTopPropertyChanged));

		public static void SetTop(UIElement element, Double value)
		{
			if (element is Control control)
			{
				var oldThickness = control.Padding;
				control.Padding = new Thickness(oldThickness.Left, value, oldThickness.Right, oldThickness.Bottom);
			}
		}

		public static double GetTop(UIElement element)
		{
			return 0;
		}

		private static void OnTopPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{			
			if (obj is Control control)
			{
				try
				{
					var oldThickness = control.Padding;
					oldThickness.Top = (double)args.NewValue;
					control.Padding = oldThickness;
				}
				catch
				{
				}
			}
		}

		public static readonly DependencyProperty RightProperty = DependencyProperty.RegisterAttached(
			"Right",
			typeof(double),
			typeof(Padding),
			new PropertyMetadata(OnRightPropertyChanged));

		public static void SetRight(UIElement element, Double value)
		{
			if (element is Control control)
			{
				var oldThickness = control.Padding;
				control.Padding = new Thickness(oldThickness.Left, oldThickness.Top, value, oldThickness.Bottom);
			}
		}

		public static double GetRight(UIElement element)
		{
			return 0;
		}

		private static void OnRightPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{			
			if (obj is Control control)
			{
				try
				{
					var oldThickness = control.Padding;
					oldThickness.Right = (double)args.NewValue;
					control.Padding = oldThickness;
				}
				catch
				{
				}
			}
		}

		public static readonly DependencyProperty BottomProperty = DependencyProperty.RegisterAttached(
			"Bottom",
			typeof(double),
			typeof(Padding),
			new PropertyMetadata(OnBottomPropertyChanged));

		public static void SetBottom(UIElement element, Double value)
		{
			if (element is Control control)
			{
				var oldThickness = control.Padding;
				control.Padding = new Thickness(oldThickness.Left, oldThickness.Top, oldThickness.Right, value);
			}
		}

		public static double GetBottom(UIElement element)
		{
			return 0;
		}

		private static void OnBottomPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{			
			if (obj is Control control)
			{
				try
				{
					var oldThickness = control.Padding;
					oldThickness.Bottom = (double)args.NewValue;
					control.Padding = oldThickness;
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Deriving from Freezable means the framework makes copies through CreateInstanceCore.
	/// </summary>
	public class ValueHolder : Freezable
	{
		public string Value
		{
			// Reads the string stored in ValueProperty, which is null while nothing has been set.
			get { return (string)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		/// <summary>
		/// Registered as an attached property, although it is also exposed through the instance
		/// Value wrapper.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.RegisterAttached(
			"Value",
			typeof(string),
			typeof(ValueHolder),
			new PropertyMetadata(OnValuePropertyChanged));

		/// <summary>
		/// A null NewValue, as when the value is cleared, is passed on as null.
		/// </summary>
		private static void OnValuePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{			
			((obj as ValueHolder)!).Value = args.NewValue?.ToString();
		}

		/// <summary>
		/// Freezable requires this override; Clone and the related copy methods get the new empty
		/// instance here before property values are copied into it.
		/// </summary>
		protected override Freezable CreateInstanceCore()
		{
			return new ValueHolder();
		}
	}
}
