// Stand-in for the Windows Image Acquisition interop types: one plain scanner device whose
// transfer writes a blank bitmap one inch square at the resolution set on its item.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace WIA
{
    public enum WiaDeviceType
    {
        UnspecifiedDeviceType = 0,
        ScannerDeviceType = 1,
        CameraDeviceType = 2,
        VideoDeviceType = 3
    }

    public class DeviceManagerClass
    {
        public DeviceInfos DeviceInfos { get; } = new(new DeviceInfo("{WIA-STAND-IN}\\0000", "Stand-in scanner"));
    }

    public class DeviceInfos : IEnumerable
    {
        private readonly List<DeviceInfo> _items;

        public DeviceInfos(params DeviceInfo[] items) => _items = new List<DeviceInfo>(items);

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class DeviceInfo
    {
        public DeviceInfo(string deviceId, string name)
        {
            DeviceID = deviceId;
            Properties = new Properties(("Name", name), ("Description", name));
        }

        public string DeviceID { get; }
        public WiaDeviceType Type => WiaDeviceType.ScannerDeviceType;
        public Properties Properties { get; }

        public Device Connect() => new();
    }

    public class Device
    {
        // 3087 document handling status (1 = feeder ready), 3088 document handling select.
        public Properties Properties { get; } = new((3087, 1), (3088, 1));
        public Items Items { get; } = new(new Item());
    }

    public class Items
    {
        private readonly List<Item> _items;

        public Items(params Item[] items) => _items = new List<Item>(items);

        // WIA collections are 1-based.
        public Item this[int index] => _items[index - 1];
    }

    public class Item
    {
        // 6146 current intent, 6147 horizontal and 6148 vertical resolution.
        public Properties Properties { get; } = new((6146, 1), (6147, 200), (6148, 200));

        public object Transfer(string formatId)
        {
            var dpi = Convert.ToInt32(Properties.get_Item(6147).get_Value());
            return new ImageFile(dpi, dpi, dpi);
        }
    }

    public class ImageFile
    {
        private readonly int _width;
        private readonly int _height;
        private readonly int _dpi;

        public ImageFile(int width, int height, int dpi)
        {
            _width = width;
            _height = height;
            _dpi = dpi;
        }

        public void SaveFile(string filename)
        {
            if (File.Exists(filename)) throw new IOException("The file exists: " + filename);
            var stride = (_width * 3 + 3) & ~3;
            var pixels = new byte[stride * _height];
            for (var i = 0; i < pixels.Length; i++) pixels[i] = 0xFF;
            var pixelsPerMeter = (int)Math.Round(_dpi / 0.0254);
            using var writer = new BinaryWriter(File.Create(filename));
            writer.Write((byte)'B');
            writer.Write((byte)'M');
            writer.Write(54 + pixels.Length);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(_width);
            writer.Write(_height);
            writer.Write((short)1);
            writer.Write((short)24);
            writer.Write(0);
            writer.Write(pixels.Length);
            writer.Write(pixelsPerMeter);
            writer.Write(pixelsPerMeter);
            writer.Write(0);
            writer.Write(0);
            writer.Write(pixels);
        }
    }

    public class Properties
    {
        private readonly Dictionary<object, Property> _items = new();

        public Properties(params (object Id, object Value)[] items)
        {
            foreach (var (id, value) in items) _items[id] = new Property(value);
        }

        public Property get_Item(ref object index) =>
            _items.TryGetValue(index, out var property) ? property : throw new ArgumentException("No such property: " + index);

        public Property get_Item(object index) => get_Item(ref index);
    }

    public class Property
    {
        private object _value;

        public Property(object value) => _value = value;

        public object get_Value() => _value;

        public void set_Value(ref object value) => _value = value;
    }
}
