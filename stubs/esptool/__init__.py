"""Stands in for Espressif's esptool (https://github.com/espressif/esptool), which no registry
here serves. Run as `python3 -m esptool` with stubs/ on PYTHONPATH; it works on the flash image
of the device stand-in (stubs/xk_device.py) that owns the given port."""

__version__ = "4.8.1+standin"
