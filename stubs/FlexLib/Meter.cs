// Stand-in for FlexLib's meters: a meter reads only what a program sets as its Value; setting it raises DataReady.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flex.Smoothlake.FlexLib
{
    public enum MeterUnits { None, Dbm, Db }

    public class Meter
    {
        public delegate void DataReadyEventHandler(Meter meter, float data);

        public Meter(string name, MeterUnits units, double low, double high)
        {
            Name = name;
            Units = units;
            Low = low;
            High = high;
        }

        public string Name { get; }
        public MeterUnits Units { get; }
        public double Low { get; }
        public double High { get; }

        public event DataReadyEventHandler DataReady;

        private float _value;
        public float Value
        {
            get => _value;
            set
            {
                _value = value;
                DataReady?.Invoke(this, value);
            }
        }
    }

    // A device part that carries meters; meters added to it raise MeterAdded, removed ones MeterRemoved
    public abstract class MeterOwner<T> : ObservableModel where T : MeterOwner<T>
    {
        private readonly List<Meter> _meters = new List<Meter>();

        public event Action<T, Meter> MeterAdded, MeterRemoved;

        public Meter FindMeterByName(string name)
        {
            lock (_meters) return _meters.FirstOrDefault(m => m.Name == name);
        }

        public void AddMeter(Meter meter)
        {
            lock (_meters) _meters.Add(meter);
            MeterAdded?.Invoke((T)this, meter);
        }

        public void RemoveMeter(Meter meter)
        {
            lock (_meters) if (!_meters.Remove(meter)) return;
            MeterRemoved?.Invoke((T)this, meter);
        }
    }
}
