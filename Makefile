CS = mcs -sdk:4.8

bin/CAN.dll: src/CAN.cs bin/libisCANdrv.so
	$(CS) -target:library -r:System.Windows.Forms.dll -out:$@ src/CAN.cs

bin/libisCANdrv.so: stubs/isCANdrv.c
	mkdir -p bin
	gcc -shared -fPIC -o $@ $<

test: bin/CAN.dll
	$(CS) -target:library -pkg:nunit -r:bin/CAN.dll -out:bin/CANTests.dll tests/CANTests.cs
	nunit-console -nologo -noresult bin/CANTests.dll

example: bin/CAN.dll
	$(CS) -r:bin/CAN.dll -out:bin/Example.exe example/Example.cs
	mono bin/Example.exe

.PHONY: test example
