/*
 * Tracks each shop's distance from one shared present location and reports it through
 * property-change notification. Assigning a different value to the static Present raises a static
 * event to which every constructed shop subscribes. Each shop then recomputes its distance in
 * meters, and raises PropertyChanged for Distance when the stored value changes. Display names
 * come from the per-culture name object, optionally prefixed by a name chosen by culture.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reactive.Linq;
using Xamarin.Essentials;
using System.Reactive;
using System.Reactive.Concurrency;

namespace BelmeRen.Models
{
  /// <summary>
  /// representation of a brivebex shop location.
  /// </summary>
  public class BrivebexShop
    : INotifyPropertyChanged
  {
    public Location Location
    {
      get;
    }
    protected static Location _present = null;
    private BrivebexShopName _name;

    public event PropertyChangedEventHandler PropertyChanged;

    protected static event EventHandler PresentLocationChanged;

    public BrivebexShop(BrivebexShopName name_, Location location_)
    {
      _name = name_;
      Location = location_;
      // Only this event triggers a calculation, so a shop built after Present was last set keeps
      // Distance at NaN until Present changes again.
      Observable.FromEventPattern(e_ => PresentLocationChanged += e_, e_ => PresentLocationChanged -= e_)
        .Subscribe
        (
          _ => 
          {
            // CalculateDistance gives kilometers and times 1000 gives meters, so 0.0025 km becomes
            // 2.5 m, which is then measured against the 1 m threshold.
            double distance_ = Location.CalculateDistance(Location, Present, DistanceUnits.Kilometers) * 1000.0;
            // The first distance is always taken; after it, changes below 1 m are dropped and the
            // previous value is kept.
            if (double.IsNaN(Distance) || Math.Abs(distance_ - Distance) >= LOCATION_DISTANCE_DISPLACEMENT_THRESHOLD)
            {
              Distance = distance_;
            }
          }
        );
    }

    public static Location Present
    {
      get
      {
        return _present;
      }
      set
      {
        if (_present != value)
        {
          _present = value;
          PresentLocationChanged?.Invoke(typeof(BrivebexShop), EventArgs.Empty);
        }
      }
    }
    private double _distance = double.NaN;
    public double Distance
    {
      get
      {
        return _distance;
      }
      private set
      {
        if (_distance != value)
        {
          _distance = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Distance)));
        }
      }
    }
    public string GetShopName(CultureInfo culture_)
    {
      return _name[culture_];
    }
    public string GetFullShopName(CultureInfo culture_)
    {
      // For any other culture the prefix stays empty and the result begins with a space.
      string brivebex = string.Empty;
      switch (culture_.Name)
      {
      case "ja-JP":
        brivebex = "まんだらけ";
        break;
      case "en-GB":
        brivebex = "Brivebex";
        break;
      case "zh-CN":
        brivebex = "BRIVEBEX";
        break;
      }
      return brivebex + " " + _name[culture_];
    }
    private static readonly double LOCATION_DISTANCE_DISPLACEMENT_THRESHOLD = 1.0;
  }
}
