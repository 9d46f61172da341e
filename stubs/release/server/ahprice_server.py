"""Stand-in for the AH Price local service: says where it runs and with which Python, then exits 0."""
import os
import sys

print("AH Price stand-in service in %s with Python %s (%s)" % (os.getcwd(), sys.version.split()[0], sys.executable))
